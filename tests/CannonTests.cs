/*
 * Jobs 11 and 12: a cannon hit takes a share of the target's health, and a cannonball's impact
 * sorts out who is hit how.
 */
using System.Linq;
using Artisan_Mastery;
using JalneTix.Cannons;
using UnityEngine;
using Xunit;

public class CannonTests : WorldTest
{
    /// <summary>
    /// Indices into AutoCannonSettings.Ammo; the same numbers go to FireCannon and
    /// ArtisanGalleon.Profile as the ammo choice.
    /// </summary>
    private const int Stone = 0, Iron = 2, Bomb = 4;

    private static CannonFireRoot Cannons()
    {
        // The galleon sits at (0, 30, 80), so targets at x 25 and z 77 to 83 are off its right
        // side, within reach of the right front barrel.
        Ship ship = World.Galleon(new Vector3(0f, 30f, 80f));
        ship.GetComponent<ZNetView>().GetZDO().Set("upgrade_cannons", true);
        Host.Run(1);
        return ship.GetComponent<CannonFireRoot>();
    }

    private static Character Creature(string prefab, Vector3 at) => World.Spawn(prefab, at).GetComponent<Character>();

    /// <summary>The local player fires the right front barrel, straight out to starboard.</summary>
    private static void Fire(CannonFireRoot root, int ammo)
    {
        Player player = Player.m_localPlayer;
        // One round of the chosen ammo goes into the inventory first, and the assert below
        // requires FireCannon to report success before 50 steps let the ball fly.
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(AutoCannonSettings.Ammo[ammo]), 1);
        Assert.True(root.FireCannon(player, "Cannon_R1", ammo));
        Host.Run(50);
    }

    /// <summary>A shot of the galleon's own fire, aimed along direction from the right front muzzle.</summary>
    private static void Shoot(CannonFireRoot root, int ammo, Vector3 direction, bool auto)
    {
        // Unlike Fire, this calls ArtisanGalleon.Fire directly, with the muzzle position as both
        // points, so no inventory item is needed and auto picks the manual or the automatic kind
        // of shot.
        Transform muzzle = root.FindMuzzle(root.FindCannonTransform("Cannon_R1"));
        ArtisanGalleon.Profile(root, ammo, out AmmoProfile profile);
        ArtisanGalleon.Fire(root, "Cannon_R1", profile, muzzle.position, muzzle.position, direction.normalized, Player.m_localPlayer, auto, 5f, 1f);
    }

    [Fact]
    public void CannonHitTakesItsShareOfMaxHealth()
    {
        CannonFireRoot root = Cannons();
        Character serpent = Creature("Serpent", new Vector3(25f, 30f, 77f));
        Character neighbour = Creature("Serpent", new Vector3(26f, 30f, 79.5f));
        Character fresh = Creature("Serpent", new Vector3(25f, 30f, 90f));
        World.Spawn("Player", new Vector3(25f, 30f, 70f));
        Game.m_worldLevel = 3;
        Game.m_playerDamageRate = 2f;
        serpent.Stagger();

        Fire(root, Iron);
        // 520 is 800 less the 0.35 share BalanceRules expects for iron on an ordinary creature,
        // 280, so the stagger, world level 3 and damage rate 2 set above must leave a share hit
        // unchanged.
        Assert.Equal(520f, serpent.GetHealth(), 3);
        // The neighbour stands about 2.7 units from the serpent (1 across, 2.5 along), so it must
        // lose some splash damage but less than the 280 of a direct hit.
        Assert.InRange(800f - neighbour.GetHealth(), 1f, 279f);

        // An ordinary hit keeps the stagger bonus, the world's armour and the scaling.
        fresh.Stagger();
        fresh.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 100f } });
        // Traced: (200 - 15) × 2 = 370, and 370 / 1.3 is about 284.62, so health must end near
        // 515.38.
        Assert.Equal(800f - (200f - 15f) * 2f / 1.3f, fresh.GetHealth(), 2);

        // A remainder under a millionth of max health settles to nothing.
        serpent.SetHealth(280.0005f);
        ArtisanGalleon.NextFire.Invoke(root).Clear();
        Fire(root, Iron);
        Assert.False(serpent);
    }

    [Fact]
    public void BalanceRules()
    {
        Character normal = Creature("Serpent", new Vector3(30f, 30f, 0f));
        Character boss = Creature("Eikthyr", new Vector3(40f, 30f, 0f));
        Character rare = Creature("Serpent", new Vector3(50f, 30f, 0f));
        rare.GetComponent<ZNetView>().GetZDO().Set("pt.rarity", (int)PassiveTree.ItemRarity.Rare);
        Character stars = Creature("Serpent", new Vector3(60f, 30f, 0f));
        stars.SetLevel(3);

        Assert.Equal(0.35f, CannonBalance.HealthShare(normal, CannonHit.Iron), 5);
        Assert.Equal(0.07f, CannonBalance.HealthShare(boss, CannonHit.Iron), 5);
        Assert.Equal(0.10f, CannonBalance.HealthShare(boss, CannonHit.Blackmetal), 5);
        Assert.Equal(0.07f, CannonBalance.HealthShare(boss, CannonHit.BombDirectBlast), 5);
        // Worked: rare gives 0.35 × 0.65 = 0.2275, and three stars give 0.35 / 1.3, about 0.2692.
        Assert.Equal(0.35f * 0.65f, CannonBalance.HealthShare(rare, CannonHit.Iron), 5);
        Assert.Equal(0.35f / 1.3f, CannonBalance.HealthShare(stars, CannonHit.Iron), 5);

        Vector3 center = normal.GetCenterPoint();
        // With radius 4, splash is expected to fall from 0.6 at 2 units to 0.42 at 3 and 0.24 at
        // 6, so a point past the radius still gets a share.
        Assert.Equal(0.6f, CannonBalance.Splash(center + Vector3.right * 2f, normal, 4f), 4);
        Assert.Equal(0.6f * 0.7f, CannonBalance.Splash(center + Vector3.right * 3f, normal, 4f), 4);
        Assert.Equal(0.6f * 0.4f, CannonBalance.Splash(center + Vector3.right * 6f, normal, 4f), 4);

        // Each hit kind only splits the given 90 among damage types and keeps the total; an area
        // blast of a bomb puts 40 percent of it, 36, into fire.
        foreach (CannonHit kind in new[] { CannonHit.Stone, CannonHit.Grausten, CannonHit.Iron, CannonHit.Blackmetal, CannonHit.BombImpact, CannonHit.BombDirectBlast, CannonHit.BombAreaBlast })
            Assert.Equal(90f, CannonBalance.DamageMix(kind, 90f).GetTotalDamage(), 3);
        Assert.Equal(36f, CannonBalance.DamageMix(CannonHit.BombAreaBlast, 90f).m_fire, 3);
    }

    [Fact]
    public void OwnShipPlayersAndTamesAreSparedTheNativeArea()
    {
        CannonFireRoot root = Cannons();
        Player mate = World.Spawn("Player", new Vector3(3.5f, 31.5f, 77f)).GetComponent<Player>();
        Character tame = Creature("Boar", new Vector3(2.5f, 31.5f, 76.5f));
        tame.SetTamed(true);
        Character hostile = Creature("Greydwarf", new Vector3(2.5f, 31.5f, 78.5f));

        // The aim is down and toward negative x from the right front muzzle, where the mate, the
        // tame boar and the hostile greydwarf stand within about 2 units of each other.
        Shoot(root, Stone, new Vector3(-1f, -1f, 0f), false);
        Host.Run(20);

        Assert.Equal(1000f, root.GetComponent<WearNTear>().m_healthLeft);
        Assert.Equal((100f, 20f), (mate.GetHealth(), tame.GetHealth()));
        // The greydwarf counts as hit if it was killed outright or left under 40 health.
        Assert.True(!hostile || hostile.GetHealth() < 40f);

        // A marked hit that reaches a friend hurts nothing and pushes nothing.
        var marked = new HitData { m_hitType = (HitData.HitType)CannonHit.Iron, m_radius = 1f, m_pushForce = 50f, m_dir = Vector3.right };
        mate.Damage(marked);
        Assert.Equal((100f, Vector3.zero), (mate.GetHealth(), mate.m_pushForce));
    }

    [Fact]
    public void BombBlastMarksTheStruckHostileAsDirect()
    {
        CannonFireRoot root = Cannons();
        Character serpent = Creature("Serpent", new Vector3(25f, 30f, 77f));
        Character neighbour = Creature("Serpent", new Vector3(28f, 30f, 80f));
        Player mate = World.Spawn("Player", new Vector3(22f, 30f, 83f)).GetComponent<Player>();

        Fire(root, Bomb);
        // 800 × (0.15 + 0.4) = 440 comes off, leaving 360; the neighbour about 4.2 units away must
        // lose between 1 and 319.
        Assert.Equal(800f - 800f * (0.15f + 0.4f), serpent.GetHealth(), 2);
        Assert.InRange(800f - neighbour.GetHealth(), 1f, 319f);
        // The hand-fired bomb must hurt the player about 6.7 units from the serpent, while the
        // auto shot in the next test must leave a player at the same spot at 100.
        Assert.True(mate.GetHealth() < 100f);
    }

    [Fact]
    public void AutoShotsReachOnlyHostilesAndKeepTheirLifetime()
    {
        CannonFireRoot root = Cannons();
        Character serpent = Creature("Serpent", new Vector3(25f, 30f, 77f));
        Player mate = World.Spawn("Player", new Vector3(22f, 30f, 83f)).GetComponent<Player>();
        Shoot(root, Bomb, Vector3.right, true);
        Host.Run(50);
        Assert.True(serpent.GetHealth() < 800f);
        Assert.Equal(100f, mate.GetHealth());

        // A stone fired straight up is still in flight after 50 steps, so exactly one Projectile
        // is expected to exist.
        Shoot(root, Stone, Vector3.up, true);
        Host.Run(50);
        Projectile flying = Object.FindObjectsOfType<Projectile>().Single();
        // Object.Destroy, unlike ZNetScene.Destroy, leaves the ZDO in place, so the single
        // Projectile expected after one step is one that ZNetScene.Update builds again from that
        // ZDO; its remaining lifetime must still be about 4 seconds.
        Object.Destroy(flying.gameObject);
        Host.Run(1);
        Assert.InRange(Object.FindObjectsOfType<Projectile>().Single().m_ttl, 3.9f, 4.02f);
    }
}
