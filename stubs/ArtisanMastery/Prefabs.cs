/*
 * Stand-in for Artisan Mastery's prefabs: the galleon (hull, deck, helm, hold, mark, anchor lever
 * and cannons with muzzles), the five cannonball items with their projectiles, the bomb's blast,
 * the floating shipwrecks, the sea folk that live around them and the galleon draughts. They are
 * built once as assets and registered with every new scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Artisan_Mastery
{
    internal static class Prefabs
    {
        private static List<GameObject> all;

        internal static IEnumerable<GameObject> All(ZNetScene scene) => all ??= Build(scene);

        private static List<GameObject> Build(ZNetScene scene)
        {
            var built = new List<GameObject> { Galleon() };
            foreach (string part in new[] { "Full", "Front", "Back" })
            {
                GameObject wreck = Engine.Asset("ShipwreckFloatingShip" + part + "_DO");
                wreck.AddComponent<ZNetView>();
                wreck.AddComponent<Destructible>().m_health = 500f;
                built.Add(wreck);
            }
            foreach (string folk in new[] { "CatFish_RtD", "Reptile_RtD", "MirLizard_RtD", "MirRake_RtD" })
            {
                GameObject creature = Engine.Asset(folk);
                creature.layer = LayerMask.NameToLayer("character");
                creature.AddComponent<ZNetView>();
                creature.AddComponent<Rigidbody>().isKinematic = true;
                CapsuleCollider shape = creature.AddComponent<CapsuleCollider>();
                shape.center = Vector3.up;
                Humanoid humanoid = creature.AddComponent<Humanoid>();
                humanoid.m_name = "$enemy_" + folk.ToLowerInvariant();
                humanoid.m_health = 60f;
                humanoid.m_defaultItems = new[] { scene.GetPrefab("Club") };
                creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = scene.GetPrefab("Club") });
                built.Add(creature);
            }
            foreach (string draught in new[] { "Hull", "Sail", "Cannon", "Nest", "Lantern", "Brazier", "Bell", "Barrel", "Anvil", "Cartography", "Anchor", "Seating", "Quarters", "Boarding", "Mist", "Repair" })
            {
                GameObject item = Engine.Asset("DraughtShip" + draught + "_DO");
                item.AddComponent<ZNetView>();
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_draught_" + draught.ToLowerInvariant() + "_DO";
                built.Add(item);
            }
            GameObject blast = Engine.Asset("aoe_cannonball_bomb_DO");
            blast.AddComponent<ZNetView>();
            Aoe aoe = blast.AddComponent<Aoe>();
            aoe.m_damage = new HitData.DamageTypes { m_blunt = 80f, m_fire = 60f };
            built.Add(blast);
            foreach ((string ammo, string kind, float damage) in new[] { ("Stone", "stone", 40f), ("Grausten", "grausten", 55f), ("Iron", "iron", 70f), ("Blackmetal", "blackmetal", 90f), ("Bomb", "bomb", 30f) })
            {
                GameObject item = Engine.Asset("Cannonball" + ammo + "_DO");
                item.AddComponent<ZNetView>();
                ItemDrop drop = item.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_cannonball_" + kind + "_DO";
                drop.m_itemData.m_shared.m_maxStackSize = 20;
                built.Add(item);

                GameObject shot = Engine.Asset("projectile_cannonball_" + kind + "_DO");
                shot.AddComponent<ZNetView>();
                Projectile projectile = shot.AddComponent<Projectile>();
                projectile.m_damage = new HitData.DamageTypes { m_blunt = damage };
                projectile.m_aoe = kind == "bomb" ? 0.5f : 1.5f;
                projectile.m_ttl = 6f;
                projectile.m_attackForce = 60f;
                projectile.m_canHitWater = true;
                if (kind == "bomb") projectile.m_spawnOnHit = blast;
                built.Add(shot);
            }
            return built;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at, int layer = 0)
        {
            var child = new GameObject(name) { layer = layer };
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = at;
            return child;
        }

        private static T Box<T>(GameObject owner, Vector3 size) where T : Component
        {
            owner.AddComponent<BoxCollider>().size = size;
            return owner.AddComponent<T>();
        }

        private static GameObject Galleon()
        {
            int vehicle = LayerMask.NameToLayer("vehicle"), piece = LayerMask.NameToLayer("piece");
            GameObject galleon = Engine.Asset("ShipGalleon_DO");
            galleon.layer = vehicle;
            galleon.AddComponent<ZNetView>();
            galleon.AddComponent<Rigidbody>();
            galleon.AddComponent<ZSyncTransform>();
            galleon.AddComponent<WearNTear>().m_health = 1000f;
            var hull = Child(galleon, "FloatCollider", Vector3.zero, vehicle).AddComponent<BoxCollider>();
            hull.size = new Vector3(7f, 3f, 26f);
            hull.isTrigger = true;
            Child(galleon, "Deck", new Vector3(0f, 1.3f, 0f), vehicle).AddComponent<BoxCollider>().size = new Vector3(6f, 0.4f, 24f);
            ShipControlls helm = Box<ShipControlls>(Child(galleon, "ShipControlls", new Vector3(0f, 2.2f, -10f), piece), new Vector3(0.8f, 1.2f, 0.8f));
            Box<Container>(Child(galleon, "piece_chest", new Vector3(2.2f, 1.95f, 8f), piece), new Vector3(1.4f, 0.9f, 0.8f)).m_width = 6;
            GameObject upgrades = Child(galleon, "Upgrades", Vector3.zero);
            GameObject mark = Child(upgrades, "Mark", new Vector3(0f, 4f, 11f));
            Child(mark, "Button", Vector3.zero, piece).AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            Child(mark, "Indicator", Vector3.up * 0.5f);
            GameObject anchor = Child(upgrades, "Anchor", new Vector3(0f, 2f, 12f));
            Box<Door>(Child(anchor, "AnchorToggle", Vector3.zero, piece), new Vector3(0.3f, 1f, 0.3f)).m_name = "$piece_anchor_DO";
            GameObject cannons = Child(galleon, "Cannons", new Vector3(0f, 2f, 0f));
            for (int i = 0; i < 4; i++)
            {
                bool left = i % 2 == 0;
                GameObject barrel = Child(cannons, (left ? "Cannon_L" : "Cannon_R") + (i / 2 + 1), new Vector3(left ? -3f : 3f, 0f, i / 2 * 6f - 3f), piece);
                barrel.transform.localRotation = Quaternion.Euler(0f, left ? -90f : 90f, 0f);
                Child(barrel, "Muzzle", Vector3.forward * 1.2f);
            }
            Ship ship = galleon.AddComponent<Ship>();
            ship.m_floatCollider = hull;
            ship.m_shipControlls = helm;
            helm.m_ship = ship;
            galleon.AddComponent<ShipUpgradeTable>();
            galleon.AddComponent<CannonFireRoot>();
            return galleon;
        }
    }
}
