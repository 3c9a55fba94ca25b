/*
 * Holds admin-only balance settings for cannon hits and the formulas that use them. Bind must run
 * before anything else, since every other method reads its config entries. Damage is expressed as
 * a share of the target's maximum health: HealthShare picks a percentage by hit kind and scales it
 * for bosses, rarity and stars. Splash reduces that share for targets caught only by the area, and
 * DamageMix splits an absolute damage amount across damage types. ProjectileKind, IsCannon and
 * IsBombBlast classify projectiles, hits and explosions, while IsHostile decides which characters
 * count as targets.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace JalneTix.Cannons
{
    internal static class CannonBalance
    {
        /// <summary>
        /// IsCannon accepts hit types within this inclusive range.
        /// </summary>
        private const int FirstCannonHitType = (int)CannonHit.Stone;
        private const int LastCannonHitType = (int)CannonHit.BombAreaBlast;

        /// <summary>
        /// Percentage entries are stored as 0 to 100 and multiplied by 0.01 where they are used.
        /// </summary>
        private static ConfigEntry<float> stone, grausten, iron, blackmetal, impact, blast;
        /// <summary>
        /// Radii in metres, chosen per hit kind by AreaRadius.
        /// </summary>
        private static ConfigEntry<float> stoneRadius, graustenRadius, ironRadius, blackmetalRadius, bombRadius;
        /// <summary>
        /// Shape the splash curve used by Splash.
        /// </summary>
        private static ConfigEntry<float> areaShare, innerRadius, edgeShare;
        /// <summary>
        /// Scale HealthShare for bosses, stars and creature rarity.
        /// </summary>
        private static ConfigEntry<float> bossShare, bossCap, starDampening, magic, rare, unique;

        internal static void Bind(LegacyConfig config)
        {
            // Every percentage entry is limited to 0 to 100 and can be changed only by admins.
            ConfigEntry<float> Percent(string section, string name, float value, string description) =>
                config.Bind(section, name, value, new ConfigDescription(description,
                    new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Every radius is limited to 0.1 to 50 m, so AreaRadius never returns zero.
            ConfigEntry<float> Radius(string name, float value) =>
                config.Bind("Radius in metres", name, value, new ConfigDescription(
                    "Radius for character hits. The original damage to props is not scaled.",
                    new AcceptableValueRange<float>(0.1f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));

            stone = Percent("Damage percentages", "Stone", 20f, "Direct damage as a percentage of the target's maximum health before resistances.");
            grausten = Percent("Damage percentages", "Grausten", 25f, "Direct damage as a percentage of the target's maximum health before resistances.");
            iron = Percent("Damage percentages", "Iron", 35f, "Direct damage as a percentage of the target's maximum health before resistances.");
            blackmetal = Percent("Damage percentages", "Blackmetal", 50f, "Direct damage as a percentage of the target's maximum health before resistances.");
            impact = Percent("Damage percentages", "Bomb impact", 15f, "Direct damage as a percentage of the target's maximum health before resistances.");
            blast = Percent("Damage percentages", "Bomb explosion", 40f, "Direct damage as a percentage of the target's maximum health before resistances.");
            stoneRadius = Radius("Stone", 3f);
            graustenRadius = Radius("Grausten", 3.5f);
            ironRadius = Radius("Iron", 4f);
            blackmetalRadius = Radius("Blackmetal", 5f);
            bombRadius = Radius("Bomb explosion", 8f);
            areaShare = Percent("Area percentages", "Splash damage", 60f, "Percent of direct damage for targets struck only by the area.");
            innerRadius = Percent("Area percentages", "Full damage radius", 50f, "Percent of the radius before linear falloff begins.");
            edgeShare = Percent("Area percentages", "Edge damage", 40f, "Percent of splash damage remaining at the outer edge.");
            bossShare = Percent("Target percentages", "Boss damage", 20f, "Percent of the ammo's normal damage used against bosses.");
            bossCap = Percent("Target percentages", "Boss per shot cap", 10f, "Maximum percent of a boss's maximum health per shot, before resistances.");
            starDampening = Percent("Target percentages", "Denominator added per star", 15f, "Added to the damage denominator per non-boss star. 15 means divide by 1.15 at one star.");
            magic = Percent("Target percentages", "Magic creature damage", 80f, "Percent of normal damage dealt to a magic creature.");
            rare = Percent("Target percentages", "Rare creature damage", 65f, "Percent of normal damage dealt to a rare creature.");
            unique = Percent("Target percentages", "Unique creature damage", 50f, "Percent of normal damage dealt to a unique creature.");
        }

        /// <summary>
        /// Maps a projectile's prefab name to a hit kind. The basic cannonball counts as
        /// blackmetal, and any other prefab gives None.
        /// </summary>
        internal static CannonHit ProjectileKind(Projectile projectile)
        {
            switch (Utils.GetPrefabName(projectile.gameObject))
            {
                case "projectile_cannonball_stone_DO": return CannonHit.Stone;
                case "projectile_cannonball_grausten_DO": return CannonHit.Grausten;
                case "projectile_cannonball_iron_DO": return CannonHit.Iron;
                case "projectile_cannonball_blackmetal_DO":
                case "projectile_cannonball_basic_DO": return CannonHit.Blackmetal;
                case "projectile_cannonball_bomb_DO": return CannonHit.BombImpact;
                default: return CannonHit.None;
            }
        }

        /// <summary>
        /// Returns false for a null hit.
        /// </summary>
        internal static bool IsCannon(HitData hit) => hit != null && (int)hit.m_hitType >= FirstCannonHitType &&
            (int)hit.m_hitType <= LastCannonHitType;

        internal static bool IsBombBlast(Aoe area) =>
            Utils.GetPrefabName(area.gameObject) == "aoe_cannonball_bomb_DO";

        /// <summary>
        /// Players and tamed creatures never count. Other characters count only when they are a
        /// boss or counted as wild.
        /// </summary>
        internal static bool IsHostile(Character target) =>
            !target.IsPlayer() && !target.IsTamed() && (target.IsBoss() || PassiveTree.EnemyDifficulty.IsWild(target));

        /// <summary>
        /// Bomb kinds, and any kind not listed, use the bomb radius.
        /// </summary>
        internal static float AreaRadius(CannonHit kind)
        {
            switch (kind)
            {
                case CannonHit.Stone: return stoneRadius.Value;
                case CannonHit.Grausten: return graustenRadius.Value;
                case CannonHit.Iron: return ironRadius.Value;
                case CannonHit.Blackmetal: return blackmetalRadius.Value;
                default: return bombRadius.Value;
            }
        }

        /// <summary>
        /// Returns the share of direct damage taken by a target hit only by the splash. Distance is
        /// measured to the target's centre point and scaled so that 1 is the edge of the radius.
        /// </summary>
        internal static float Splash(Vector3 center, Character target, float radius)
        {
            float distance = Vector3.Distance(center, target.GetCenterPoint()) / radius;
            float inner = innerRadius.Value * 0.01f;
            // Lerp clamps its parameter, so inside the inner fraction the falloff stays 1 and
            // beyond the radius it stays at the edge share. The guard avoids dividing by zero when
            // the inner radius is 100%. Example: radius 4, target at 3 m, inner 50, edge 40,
            // splash 60 gives d 0.75, t 0.5 and falloff 0.7, so the result is 0.42.
            float falloff = inner == 1f ? 1f : Mathf.Lerp(1f, edgeShare.Value * 0.01f, (distance - inner) / (1f - inner));
            return areaShare.Value * 0.01f * falloff;
        }

        /// <summary>
        /// Returns a fraction of maximum health, before resistances.
        /// </summary>
        internal static float HealthShare(Character target, CannonHit kind)
        {
            float raw;
            switch (kind)
            {
                case CannonHit.Stone: raw = stone.Value; break;
                case CannonHit.Grausten: raw = grausten.Value; break;
                case CannonHit.Iron: raw = iron.Value; break;
                case CannonHit.Blackmetal: raw = blackmetal.Value; break;
                case CannonHit.BombImpact: raw = impact.Value; break;
                // The default case covers both the direct and the area bomb blast.
                default: raw = blast.Value; break;
            }
            if (target.IsBoss())
            {
                float share = bossShare.Value * 0.01f;
                float cap = bossCap.Value;
                // A direct bomb blast follows the impact of the same bomb, so the impact's boss
                // share is taken out of the cap. With cap 10, impact 15 and share 0.2, the cap
                // becomes 10 − 3 = 7. The blast's 40 × 0.2 = 8 is then cut to 7, which keeps
                // impact plus blast at 10%.
                if (kind == CannonHit.BombDirectBlast) cap = Mathf.Max(0f, cap - Mathf.Min(cap, impact.Value * share));
                return Mathf.Min(cap, raw * share) * 0.01f;
            }
            float rarity;
            switch (PassiveTree.CreatureRarity.Of(target))
            {
                case PassiveTree.ItemRarity.Magic: rarity = magic.Value * 0.01f; break;
                case PassiveTree.ItemRarity.Rare: rarity = rare.Value * 0.01f; break;
                case PassiveTree.ItemRarity.Unique: rarity = unique.Value * 0.01f; break;
                default: rarity = 1f; break;
            }
            // Level 1 means no stars, and a level below 1 is treated the same.
            int stars = Mathf.Max(0, target.GetLevel() - 1);
            // Example: iron 35%, rare 65%, level 3 (two stars) and 15 per star give 0.35 × 0.65 /
            // 1.3 = 0.175.
            return raw * 0.01f * rarity / (1f + starDampening.Value * 0.01f * stars);
        }

        /// <summary>
        /// Splits the damage across types. The shares in each case add up to 1, so the total stays
        /// equal to damage.
        /// </summary>
        internal static HitData.DamageTypes DamageMix(CannonHit kind, float damage)
        {
            switch (kind)
            {
                case CannonHit.Stone: return new HitData.DamageTypes { m_blunt = damage * (5f / 6f), m_pierce = damage * (1f / 6f) };
                case CannonHit.Grausten: return new HitData.DamageTypes { m_blunt = damage * 0.8f, m_pierce = damage * 0.2f };
                case CannonHit.BombDirectBlast:
                case CannonHit.BombAreaBlast:
                    return new HitData.DamageTypes { m_blunt = damage * 0.4f, m_pierce = damage * 0.2f, m_fire = damage * 0.4f };
                // Iron, blackmetal and bomb impact deal only blunt damage.
                default: return new HitData.DamageTypes { m_blunt = damage };
            }
        }
    }
}
