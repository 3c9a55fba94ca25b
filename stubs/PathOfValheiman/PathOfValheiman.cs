/*
 * Stand-in for the companion mod Path of Valheiman: its plugin, the wildness and rarity of
 * creatures (read from what a creature carries on its ZDO), and its conveniences: automatic
 * doors, the ore rule for portal travel, and the Open Shipyard that packs a ship into a crate
 * item and builds a ship from one.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "7.5.1")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("treextr.pathofvalheiman").PatchAll(typeof(PathOfValheimanPlugin).Assembly);
    }

    public enum ItemRarity { Normal, Magic, Rare, Unique }

    public static class EnemyDifficulty
    {
        /// <summary>A creature is wild unless it is a player, tamed or summoned.</summary>
        public static bool IsWild(Character character) =>
            !character.IsPlayer() && !character.IsTamed() && character.GetComponent<ZNetView>()?.GetZDO()?.GetBool("pt.summoned") != true;
    }

    public static class CreatureRarity
    {
        public static ItemRarity Of(Character character) =>
            (ItemRarity)(character.GetComponent<ZNetView>()?.GetZDO()?.GetInt("pt.rarity") ?? 0);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class CrateRegistration
    {
        public static void Postfix(ZNetScene __instance)
        {
            __instance.AddPrefab(Conveniences.OpenShipyard.CratePrefab ??= MakeCrate());

            static GameObject MakeCrate()
            {
                GameObject crate = Engine.Asset("ShipCrate_PT");
                crate.AddComponent<ZNetView>();
                crate.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_shipcrate_pt";
                return crate;
            }
        }
    }

    public static class Conveniences
    {
        /// <summary>On the local player's update, doors within 3 m open and doors 3 to 8 m away close,
        /// unless the bridge check says the door is a bridge.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_Update_Doors
        {
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                foreach (Door door in UnityEngine.Object.FindObjectsOfType<Door>())
                {
                    float distance = Vector3.Distance(door.transform.position, __instance.transform.position);
                    int wanted = distance < 3f ? 1 : 0;
                    if (distance < 8f && door.GetState() != wanted && !Bridge(door)) door.SetState(wanted);
                }
            }

            /// <summary>True for a drawbridge, which the doors must leave alone.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Bridge(Door d) => d.name.IndexOf("bridge", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Ore rule: a portal that lets all items through, or a pack the portal allows, travels.</summary>
        public static class PortalOre
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Through(TeleportWorld portal, Func<bool> travel)
            {
                Player player = Player.m_localPlayer;
                return player && player.IsTeleportable(portal.m_allowAllItems) && travel();
            }
        }

        public static class OpenShipyard
        {
            internal static GameObject CratePrefab;
            private const string ShipKey = "pt.ship";

            /// <summary>Packs a ship into a crate item that names its prefab; the ship is removed.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ItemDrop.ItemData Pack(Ship ship)
            {
                ItemDrop.ItemData crate = CratePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                crate.m_dropPrefab = CratePrefab;
                crate.m_customData[ShipKey] = Utils.GetPrefabName(ship.gameObject);
                ZNetScene.instance.Destroy(ship.gameObject);
                return crate;
            }

            /// <summary>Builds the ship a crate names at a place and hands it back.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Ship Build(ItemDrop.ItemData crate, Vector3 position, Quaternion rotation)
            {
                GameObject prefab = crate.m_customData.TryGetValue(ShipKey, out string name) ? ZNetScene.instance.GetPrefab(name) : null;
                return prefab ? UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<Ship>() : null;
            }
        }
    }
}
