/*
 * Harmony patches rewrite two character damage methods so that a cannon-marked hit skips the
 * game's scaling and mitigation, and a prefix turns that mark into real damage. Each substituted
 * call checks CannonBalance.IsCannon and returns the native value for any other hit, so ordinary
 * combat is unchanged. RPC_Damage runs first on the receiving owner: its prefix computes the
 * damage, and its rewritten body drops the stagger, armour and fire effects. ApplyDamage then runs
 * with neutral difficulty and damage-rate factors and settles a tiny remaining health to zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Cannons;

/// <summary>
///     Cannon hits carry damage derived from the target's max health. Their
///     path through Character.RPC_Damage and Character.ApplyDamage therefore
///     skips the stagger bonus, world-level armour, burning, difficulty and
///     player damage rate, and a negligible remaining health is settled to zero.
/// </summary>
static class CannonDamage
{
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    static class HealthDamage
    {
        /// <summary>
        /// When Prepare returns false, Harmony skips the whole patch class, so nothing is rewritten
        /// while the module is disabled.
        /// </summary>
        static bool Prepare() => CannonModule.Enabled;

        /// <summary>
        /// Each matched instruction becomes a call to a static helper that takes the hit as an
        /// extra last argument. The hit is loaded from argument 1, the HitData parameter of
        /// ApplyDamage.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo coop = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy));
            FieldInfo combat = AccessTools.DeclaredField(typeof(Game), nameof(Game.m_playerDamageRate));
            MethodInfo setHealth = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetHealth));
            MethodInfo onlyNormalCoop = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(CoopFactor));
            MethodInfo onlyNormalCombat = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(CombatFactor));
            MethodInfo settle = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(SettleHealth));

            bool caughtCoop = false, caughtCombat = false, caughtHealth = false;
            foreach(CodeInstruction instruction in code)
            {
                // The instance call already has the Game and the position on the stack. Pushing
                // the hit and calling CoopFactor(game, at, hit) consumes those values plus the hit
                // and leaves the same float.
                if(instruction.Calls(coop))
                {
                    yield return PatchIL.ReplaceWithCall(instruction, OpCodes.Ldarg_1, onlyNormalCoop);
                    caughtCoop = true;
                }
                else if(instruction.LoadsField(combat))
                {
                    // The static field load takes nothing from the stack, so a hit load followed
                    // by CombatFactor(hit) leaves the same float.
                    yield return PatchIL.ReplaceWithCall(instruction, OpCodes.Ldarg_1, onlyNormalCombat);
                    caughtCombat = true;
                }
                else if(instruction.Calls(setHealth))
                {
                    // Before SetHealth the stack holds the character and the new health. Pushing
                    // the character and the hit and calling SettleHealth(health, target, hit)
                    // leaves the character and a possibly settled health for the unchanged
                    // SetHealth call. The labels move to the first inserted instruction, so a
                    // branch to the call site still passes through the settle step.
                    var settled = new CodeInstruction(OpCodes.Ldarg_0);
                    settled.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return settled;
                    yield return new(OpCodes.Ldarg_1);
                    yield return new(OpCodes.Call, settle);
                    caughtHealth = true;
                }
                yield return instruction;
            }
            // Throwing makes Harmony fail the patch rather than leave a partly rewritten method
            // when one of the expected sites is absent.
            if(!(caughtCoop && caughtCombat && caughtHealth))
                throw new InvalidOperationException("Character.ApplyDamage difficulty/health sites not found.");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Receive
    {
        static bool Prepare() => CannonModule.Enabled;

        /// <summary>
        /// Running last, and after the other damage mod's prefix, lets this prefix overwrite the
        /// damage and radius that earlier prefixes set.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(Plugin.PovGuid)]
        static void Prefix(Character __instance, HitData hit)
        {
            // Only the target's owner computes the damage; non-owners and unmarked hits return
            // without changes.
            if(!CannonBalance.IsCannon(hit) || !__instance.IsOwner())
                return;
            // A friendly target keeps the zero damage that Mark gave the hit and loses the push,
            // so it is neither hurt nor knocked back.
            if(!CannonBalance.IsHostile(__instance))
            {
                hit.m_pushForce = 0f;
                return;
            }
            CannonHit kind = (CannonHit)hit.m_hitType;
            // The mark carries the geometry fraction in m_radius. For example, a max health of
            // 800, a share of 0.25 and a geometry of 0.5 give raw = 800 × 0.25 × 0.5 = 100, which
            // DamageMix turns into this kind's damage; m_radius then receives the kind's area
            // radius.
            float geometry = Mathf.Clamp01(hit.m_radius);
            float raw = __instance.GetMaxHealth() * CannonBalance.HealthShare(__instance, kind) * geometry;
            hit.m_damage = CannonBalance.DamageMix(kind, raw);
            hit.m_radius = CannonBalance.AreaRadius(kind);
        }

        /// <summary>
        /// Here the hit comes from argument 2, the HitData parameter of RPC_Damage. Each matched
        /// instruction keeps its stack inputs and gains the hit as a last argument.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo stagger = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.IsStaggering));
            FieldInfo worldLevel = AccessTools.DeclaredField(typeof(Game), nameof(Game.m_worldLevel));
            FieldInfo fire = AccessTools.DeclaredField(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.m_fire));
            MethodInfo onlyNormalStagger = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(StaggerBonus));
            MethodInfo onlyNormalLevel = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(WorldArmourLevel));
            MethodInfo readBurn = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(ReadBurn));
            MethodInfo clearBurn = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(StripBurn));

            bool caughtStagger = false, caughtArmour = false, caughtRead = false, caughtWrite = false;
            foreach(CodeInstruction instruction in code)
            {
                MethodInfo replacement = null;
                if(instruction.Calls(stagger))
                {
                    replacement = onlyNormalStagger;
                    caughtStagger = true;
                }
                else if(instruction.LoadsField(worldLevel))
                {
                    replacement = onlyNormalLevel;
                    caughtArmour = true;
                }
                else if(instruction.LoadsField(fire))
                {
                    // A read of m_fire has the address of the damage struct on the stack, which
                    // ReadBurn takes by reference. A write also has the new value, which StripBurn
                    // drops for cannon hits.
                    replacement = readBurn;
                    caughtRead = true;
                }
                else if(instruction.StoresField(fire))
                {
                    replacement = clearBurn;
                    caughtWrite = true;
                }
                if(replacement is not null)
                    yield return PatchIL.ReplaceWithCall(instruction, OpCodes.Ldarg_2, replacement);
                yield return instruction;
            }
            if(!(caughtStagger && caughtArmour && caughtRead && caughtWrite))
                throw new InvalidOperationException("Character.RPC_Damage mitigation sites not found.");
        }
    }

    /// <summary>
    /// A cannon hit never sees the target as staggering, so it gets no stagger bonus.
    /// </summary>
    static bool StaggerBonus(Character target, HitData hit) => !CannonBalance.IsCannon(hit) && target.IsStaggering();
    /// <summary>
    /// A world level of 0 gives a cannon hit no world-level armour.
    /// </summary>
    static int WorldArmourLevel(HitData hit) => CannonBalance.IsCannon(hit) ? 0 : Game.m_worldLevel;

    static float CoopFactor(Game game, Vector3 at, HitData hit) =>
        CannonBalance.IsCannon(hit) ? 1f : game.GetDifficultyDamageScaleEnemy(at);

    static float CombatFactor(HitData hit) => CannonBalance.IsCannon(hit) ? 1f : Game.m_playerDamageRate;

    /// <summary>
    /// Health below 1 that is also at most a millionth of max health becomes 0. With a max health
    /// of 1000 the threshold is 0.001, so 0.0005 becomes 0 while 0.5 stays. The health &lt; 1 test
    /// caps the threshold for very large max health.
    /// </summary>
    static float SettleHealth(float health, Character target, HitData hit) =>
        CannonBalance.IsCannon(hit) && health > 0f && health < 1f && health <= target.GetMaxHealth() * 1e-6f
            ? 0f
            : health;

    /// <summary>
    /// For cannon hits, fire reads as 0, so the code using that value sees no fire damage.
    /// </summary>
    static float ReadBurn(ref HitData.DamageTypes damage, HitData hit) =>
        CannonBalance.IsCannon(hit) ? 0f : damage.m_fire;

    static void StripBurn(ref HitData.DamageTypes damage, float newValue, HitData hit)
    {
        if(!CannonBalance.IsCannon(hit))
            damage.m_fire = newValue;
    }
}
