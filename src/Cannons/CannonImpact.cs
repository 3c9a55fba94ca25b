/*
 * Cannon projectiles and bomb blasts are tagged when fired, and their hits are turned into marked
 * hits that the damage patches scale to health. A spawn through the supporting mod sets
 * SpawningShip, which Projectile.Setup writes into the projectile's ZDO together with an auto-fire
 * flag and an expiry. On a hit, OnHit records an Impact in the thread-static current. DoAOE then
 * filters its native damage against that record, and its postfix sends marked hits to hostile
 * characters struck directly or nearby. A bomb shell instead moves its blast to the impact point,
 * and Aoe.OnHit marks the hostile characters that blast reaches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Pool;

namespace JalneTix.Cannons;

/// <summary>
///     Routes cannon projectile and bomb hits. Native area damage from a cannon
///     shot skips friendly characters and the firing ship, while hostile
///     characters hit directly or inside the impact radius receive marked
///     cannon hits.
/// </summary>
static class CannonImpact
{
    /// <summary>
    /// A snapshot of one cannon collision, built in the OnHit prefix. Direct is the character that
    /// owns the struck collider, or null when there is no collider or no character.
    /// </summary>
    readonly struct Impact
    {
        internal readonly Projectile Source;
        internal readonly CannonHit Kind;
        internal readonly Collider Collider;
        internal readonly Character Direct;
        internal readonly Vector3 Point;
        internal readonly ZDOID Ship;
        internal readonly bool Auto;

        internal Impact(Projectile source, CannonHit kind, Collider collider, Vector3 point)
        {
            Source = source;
            Kind = kind;
            Collider = collider;
            Direct = collider ? Projectile.FindHitObject(collider).GetComponent<Character>() : null;
            Point = point;
            ZDO zdo = source.GetComponent<ZNetView>().GetZDO();
            // Bomb shells never receive a firing ship in ProjectileSetup, so None is used and
            // NativeProjectileDamage spares no ship pieces for them.
            Ship = kind == CannonHit.BombImpact ? ZDOID.None : zdo.GetZDOID(FiringShip);
            Auto = zdo.GetBool(AutoKey);
        }
    }

    /// <summary>
    /// ZDOID values are stored under a hash pair. The int keys use the stable string hash, so every
    /// peer computes the same key.
    /// </summary>
    static readonly KeyValuePair<int, int> FiringShip = ZDO.GetHashZDOID("calvetro.cannons.ship");
    static readonly KeyValuePair<int, int> BlastDirectTarget = ZDO.GetHashZDOID("calvetro.cannons.blastTarget");
    static readonly int AutoKey = "calvetro.cannons.auto".GetStableHashCode();
    static readonly int AutoExpiry = "calvetro.cannons.expiry".GetStableHashCode();
    /// <summary>
    /// These layers are probed for characters around an impact, and the query also includes
    /// triggers.
    /// </summary>
    static readonly int CharacterLayers = LayerMask.GetMask(
        "character", "character_net", "character_ghost", "character_noenv", "hitbox");
    static readonly MethodInfo DamageCall = AccessTools.DeclaredMethod(typeof(IDestructible), nameof(IDestructible.Damage));
    /// <summary>
    /// These are per-thread and hold the state of the call in progress: SpawningShip during a
    /// spawn, current during OnHit, and nearby as a reusable overlap buffer. ProjectileSetup reads
    /// AutoLifetime, and a positive value makes the projectile auto-fired.
    /// </summary>
    [ThreadStatic] internal static ZDOID SpawningShip;
    [ThreadStatic] static Impact current;
    [ThreadStatic] static Collider[] nearby;
    [ThreadStatic] internal static float AutoLifetime;

    /// <summary>
    /// This runs in place of IDestructible.Damage inside DoAOE, with the projectile added as an
    /// argument. Hits from any projectile other than the recorded one pass through. For the
    /// recorded projectile, an auto-fired shot deals no native area damage, hostile characters are
    /// skipped because the postfix sends them marked hits, and shells other than bomb shells spare
    /// players and tamed characters.
    /// </summary>
    static void NativeProjectileDamage(IDestructible target, HitData hit, Projectile projectile)
    {
        Impact impact = current;
        if(impact.Source == projectile)
        {
            if(impact.Auto)
                return;
            if(target is Character character)
            {
                if(CannonBalance.IsHostile(character) ||
                   impact.Kind != CannonHit.BombImpact && (character.IsPlayer() || character.IsTamed()))
                    return;
            }
            else if(impact.Ship != ZDOID.None && target is Component component)
            {
                // The walk goes up through every ancestor. If any of them carries the firing
                // ship's ZDO, the piece belongs to that ship and takes no damage.
                for(Transform transform = component.transform; transform; transform = transform.parent)
                    if(transform.TryGetComponent(out ZNetView view) &&
                       view.IsValid() && view.GetZDO().m_uid == impact.Ship)
                        return;
            }
        }
        target.Damage(hit);
    }

    static void Send(Impact contact, Character target, bool direct, float geometry)
    {
        // A geometry of zero or less would produce no damage, so no hit is sent.
        if(geometry <= 0f)
            return;
        // A direct hit pushes along the projectile's heading and lands on the struck collider. An
        // area hit lands at the character's centre and pushes away from the impact. Zeroing y
        // keeps the push horizontal.
        Vector3 direction = direct ? contact.Source.transform.forward : target.GetCenterPoint() - contact.Point;
        direction.y = 0f;
        var hit = new HitData
        {
            m_point = direct ? contact.Point : target.GetCenterPoint(),
            m_dir = direction.normalized,
            m_hitCollider = direct ? contact.Collider : null,
            m_pushForce = contact.Source.m_attackForce,
            m_ranged = true,
            m_variant = contact.Source.m_hitVariant
        };
        Mark(hit, contact.Kind, geometry);
        target.Damage(hit);
    }

    /// <summary>
    /// This runs just before the blast's Damage call in Aoe.OnHit and returns the hit that is then
    /// sent. A hostile character in a bomb blast gets the direct kind with full geometry if it is
    /// the character BombSetup stored on the blast's ZDO. Otherwise it gets the area kind scaled by
    /// Splash over the blast radius; all other targets keep the native hit.
    /// </summary>
    static HitData PrepareBlast(IDestructible target, HitData hit, Aoe area)
    {
        if(target is Character character && CannonBalance.IsBombBlast(area) && CannonBalance.IsHostile(character))
        {
            bool direct = character.GetZDOID() == area.GetComponentInParent<ZNetView>().GetZDO().GetZDOID(BlastDirectTarget);
            Mark(hit, direct ? CannonHit.BombDirectBlast : CannonHit.BombAreaBlast,
                direct ? 1f : CannonBalance.Splash(area.transform.position, character, area.m_radius));
            hit.m_hitCollider = null;
        }
        return hit;
    }

    /// <summary>
    /// Turns a hit into the mark that the damage patches read. Damage is zeroed so only the
    /// receiver's computed damage applies, the kind goes in m_hitType, and the geometry goes in
    /// m_radius for the Receive prefix. A backstab bonus of 1 multiplies by one, and no attacker is
    /// set.
    /// </summary>
    static void Mark(HitData hit, CannonHit kind, float geometry)
    {
        hit.m_damage = default;
        hit.m_hitType = (HitData.HitType)kind;
        hit.m_radius = geometry;
        hit.m_backstabBonus = 1f;
        hit.SetAttacker(null);
    }

    [HarmonyPatch]
    static class ArtisanSpawn
    {
        static bool Prepare() => CannonModule.Enabled;

        static MethodBase TargetMethod() => AccessTools.DeclaredMethod(
            AccessTools.TypeByName("Artisan_Mastery.CannonFireRoot"), "SpawnProjectileServer");

        /// <summary>
        /// While the supporting mod's spawn routine runs, the host ship's ZDO id becomes
        /// SpawningShip, so projectiles set up during the call know their ship. The previous value
        /// is kept in __state, and the finalizer restores it even if the spawn throws, so nested
        /// spawns unwind correctly.
        /// </summary>
        static void Prefix(ZNetView ____hostNview, out ZDOID __state)
        {
            __state = SpawningShip;
            SpawningShip = ____hostNview.GetZDO().m_uid;
        }

        static void Finalizer(ZDOID __state) => SpawningShip = __state;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class ProjectileSetup
    {
        static bool Prepare() => CannonModule.Enabled;

        static void Postfix(Projectile __instance)
        {
            // Projectiles set up outside a cannon spawn, or whose kind is None, are left
            // untouched.
            if(SpawningShip == ZDOID.None || CannonBalance.ProjectileKind(__instance) == CannonHit.None)
                return;
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            if(CannonBalance.ProjectileKind(__instance) != CannonHit.BombImpact)
                zdo.Set(FiringShip, SpawningShip);
            if(AutoLifetime > 0f)
            {
                zdo.Set(AutoKey, true);
                // The expiry is stored as absolute network time in ticks, so every peer can
                // compute the remaining lifetime when its copy wakes.
                zdo.Set(AutoExpiry, ZNet.instance.GetTime().AddSeconds(AutoLifetime).Ticks);
                __instance.m_ttl = AutoLifetime;
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Awake))]
    static class ReplicatedProjectile
    {
        static bool Prepare() => CannonModule.Enabled;

        static void Postfix(Projectile __instance, ZNetView ___m_nview)
        {
            // On every instance of an auto-fired projectile, the lifetime is cut to the time left
            // until the stored expiry. Ticks are 100 ns, so dividing by 1e7 gives seconds: 2.5 s
            // left gives a ttl of 2.5 when the prefab ttl is larger, and a passed expiry gives the
            // 0.001 floor.
            if(___m_nview && ___m_nview.IsValid() && ___m_nview.GetZDO().GetBool(AutoKey))
            {
                long ticks = ___m_nview.GetZDO().GetLong(AutoExpiry);
                __instance.m_ttl = Mathf.Clamp((float)((ticks - ZNet.instance.GetTime().Ticks) / 1e7d), 1f / 1000f, __instance.m_ttl);
            }
        }
    }

    // Records the cannon impact for the duration of Projectile.OnHit; a nested
    // hit restores the outer record when it finishes.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class ProjectileCollision
    {
        static bool Prepare() => CannonModule.Enabled;

        static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, out Impact __state)
        {
            __state = current;
            CannonHit kind = CannonBalance.ProjectileKind(__instance);
            // A non-cannon projectile records default, whose null Source matches no projectile, so
            // the filter and postfix do nothing for it.
            current = kind == CannonHit.None ? default : new Impact(__instance, kind, collider, hitPoint);
        }

        static void Finalizer(Impact __state) => current = __state;
    }

    /// <summary>
    ///     Filters the native area damage of a cannon shot and adds marked hits
    ///     on the hostile characters struck directly or within the impact radius.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "DoAOE")]
    static class ProjectileArea
    {
        static bool Prepare() => CannonModule.Enabled;

        [HarmonyBefore(Plugin.PovGuid)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Every Damage call in DoAOE gets the projectile (argument 0) pushed and is redirected
            // to NativeProjectileDamage, whose first two parameters match the call's target and
            // hit.
            MethodInfo filter = AccessTools.DeclaredMethod(typeof(CannonImpact), nameof(NativeProjectileDamage));

            bool replaced = false;
            foreach(CodeInstruction instruction in code)
            {
                if(instruction.Calls(DamageCall))
                {
                    yield return PatchIL.ReplaceWithCall(instruction, OpCodes.Ldarg_0, filter);
                    replaced = true;
                }
                yield return instruction;
            }
            if(!replaced)
                throw new InvalidOperationException("Projectile.DoAOE target Damage call not found.");
        }

        /// <summary>
        /// This runs after the native area damage. hitCharacter and didDamage become true whenever
        /// a marked hit is sent, so the method's results report it.
        /// </summary>
        static void Postfix(Projectile __instance, ref bool hitCharacter, ref bool didDamage)
        {
            Impact impact = current;
            if(impact.Source != __instance)
                return;
            if(impact.Direct && CannonBalance.IsHostile(impact.Direct))
            {
                Send(impact, impact.Direct, true, 1f);
                hitCharacter = didDamage = true;
            }
            // A bomb shell deals its area damage through its blast instead.
            if(impact.Kind == CannonHit.BombImpact)
                return;

            // Area hits use the kind's own radius from CannonBalance, not the projectile's.
            float radius = CannonBalance.AreaRadius(impact.Kind);
            using PooledObject<HashSet<Character>> pooled = CollectionPool<HashSet<Character>, Character>.Get(out HashSet<Character> hit);
            Collider[] colliders = nearby ??= new Collider[32];
            int count;
            // A full buffer may mean results were dropped, so the query repeats with a doubled
            // buffer (32, then 64, and so on) until fewer results than slots come back. The larger
            // buffer is kept for later impacts on this thread.
            while((count = Physics.OverlapSphereNonAlloc(impact.Point, radius, colliders, CharacterLayers, QueryTriggerInteraction.Collide)) == colliders.Length)
                colliders = nearby = new Collider[colliders.Length * 2];
            for(int i = 0; i < count; i++)
            {
                // One character can own several colliders, so characters are collected in a set.
                // The direct target is left out because it has already been hit.
                Character character = Projectile.FindHitObject(colliders[i]).GetComponent<Character>();
                if(character && character != impact.Direct)
                    hit.Add(character);
            }
            // Clearing the used slots removes the collider references from the reused buffer.
            Array.Clear(colliders, 0, count);

            foreach(Character character in hit)
            {
                // The Unity check skips characters destroyed after they were collected.
                if(character && CannonBalance.IsHostile(character))
                {
                    // Splash sets the geometry from the character's place relative to the impact
                    // and the radius, and Send skips a result of zero or less.
                    Send(impact, character, false, CannonBalance.Splash(impact.Point, character, radius));
                    hitCharacter = didDamage = true;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Awake))]
    static class BombSetup
    {
        static bool Prepare() => CannonModule.Enabled;

        static void Postfix(Aoe __instance, ZNetView ___m_nview)
        {
            // Every bomb blast instance, on every peer, gets the area radius.
            if(!CannonBalance.IsBombBlast(__instance))
                return;
            __instance.m_radius = CannonBalance.AreaRadius(CannonHit.BombAreaBlast);
            Impact impact = current;
            // Only the owner of a blast created during a bomb shell's OnHit moves and tags it;
            // other instances read the tags from the ZDO.
            if(impact.Kind != CannonHit.BombImpact || !___m_nview.IsOwner())
                return;
            // Both the transform and the ZDO position are set, so the local object and other
            // peers' copies agree.
            __instance.transform.position = impact.Point;
            ZDO zdo = ___m_nview.GetZDO();
            zdo.SetPosition(impact.Point);
            if(impact.Auto)
                zdo.Set(AutoKey, true);
            if(impact.Direct && CannonBalance.IsHostile(impact.Direct))
                zdo.Set(BlastDirectTarget, impact.Direct.GetZDOID());
        }
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    static class BombHit
    {
        static bool Prepare() => CannonModule.Enabled;

        // An auto-fired blast only reaches hostile characters.
        static bool Prefix(Aoe __instance, Collider collider, ZNetView ___m_nview, ref bool __result)
        {
            // Blasts without the auto flag run the native OnHit. For auto blasts the result is
            // false, and the native method runs only when the collider belongs to a hostile
            // character.
            if(!___m_nview || !___m_nview.IsValid() || !___m_nview.GetZDO().GetBool(AutoKey))
                return true;
            Character character = Projectile.FindHitObject(collider).GetComponent<Character>();
            __result = false;
            return character && CannonBalance.IsHostile(character);
        }

        [HarmonyBefore(Plugin.PovGuid)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator generator)
        {
            MethodInfo prepare = AccessTools.DeclaredMethod(typeof(CannonImpact), nameof(PrepareBlast));
            LocalBuilder saved = generator.DeclareLocal(typeof(HitData));

            bool inserted = false;
            foreach(CodeInstruction instruction in code)
            {
                if(!inserted && instruction.Calls(DamageCall))
                {
                    var stored = new CodeInstruction(OpCodes.Stloc, saved);
                    stored.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return stored;
                    yield return new(OpCodes.Dup);
                    yield return new(OpCodes.Ldloc, saved);
                    yield return new(OpCodes.Ldarg_0);
                    yield return new(OpCodes.Call, prepare);
                    inserted = true;
                }
                yield return instruction;
            }
            if(!inserted)
                throw new InvalidOperationException("Aoe.OnHit target Damage call not found.");
        }
    }
}
