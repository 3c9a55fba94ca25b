/*
 * Stand-in for Artisan Mastery's galleon cannons: the cannon root on the galleon with its barrels
 * and muzzles, aim limits and ammunition profiles, and the owner's server fire that spawns the
 * ammunition's projectile, shows the muzzle effect and starts each barrel's reload on every peer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Artisan_Mastery
{
    public class AmmoProfile
    {
        public string AmmoItemPrefabName, ProjectilePrefabName, FireFxPrefabName;
        public float Speed, PitchDegrees;
    }

    public static class CannonFireConfig
    {
        /// <summary>When set, says whether a manual shot's projectile is owned by the player who fired it.</summary>
        public static Func<bool> UseOwnerGetter;
    }

    public class CannonFireRoot : MonoBehaviour
    {
        public string CannonRootPath = "Cannons";
        public float CooldownSeconds = 6f;
        public float SpawnForwardOffset = 0.6f;
        public bool UseOwnerFromPlayer = true;
        public float MinYaw = -35f, MaxYaw = 35f, MinPitch = -5f, MaxPitch = 25f;
        private readonly List<AmmoProfile> _ammoProfiles = new List<AmmoProfile>();
        private readonly Dictionary<string, float> _serverNextFireTime = new Dictionary<string, float>();
        /// <summary>Until when each barrel shows as reloading here.</summary>
        public readonly Dictionary<string, float> ReloadingUntil = new Dictionary<string, float>();
        private ZNetView _hostNview;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            _hostNview = GetComponentInParent<ZNetView>();
            if (!_hostNview || !_hostNview.IsValid()) return;
            _hostNview.Register<string, float>("DO_CannonCooldown", RPC_Cooldown);
            _hostNview.Register<Vector3, Quaternion, string>("DO_CannonFireFx", RPC_FireFx);
            _hostNview.Register<string, int, long>("DO_CannonFire", RPC_Fire);
        }

        /// <summary>A player fires a barrel with an ammunition from the pack; the ship's owner fires it.</summary>
        public bool FireCannon(Player player, string cannon, int ammo)
        {
            EnsureDefaultAmmoProfiles();
            AmmoProfile profile = GetAmmoProfile(ammo);
            ItemDrop.ItemData ball = profile == null ? null : player.GetInventory().GetAllItems().Find(item => item.m_dropPrefab && item.m_dropPrefab.name == profile.AmmoItemPrefabName);
            if (ball == null) return false;
            player.GetInventory().RemoveItem(ball, 1);
            _hostNview.InvokeRPC(_hostNview.GetZDO().GetOwner(), "DO_CannonFire", cannon, ammo, player.GetPlayerID());
            return true;
        }

        private void RPC_Fire(long sender, string cannon, int ammo, long playerID)
        {
            Transform barrel = FindCannonTransform(cannon), muzzle = FindMuzzle(barrel);
            AmmoProfile profile = GetAmmoProfile(ammo);
            if (!_hostNview.IsOwner() || !muzzle || profile == null || _serverNextFireTime.TryGetValue(cannon, out float ready) && Time.time < ready) return;
            _serverNextFireTime[cannon] = Time.time + CooldownSeconds;
            Vector3 direction = ComputeWorldDirection(barrel, cannon, profile.PitchDegrees, 0f);
            Quaternion rotation = Quaternion.LookRotation(direction);
            Character owner = CannonFireConfig.UseOwnerGetter?.Invoke() ?? UseOwnerFromPlayer ? Player.GetPlayer(playerID) : null;
            SpawnProjectileServer(muzzle.position + direction * SpawnForwardOffset, rotation, direction * profile.Speed, profile.ProjectilePrefabName, owner, cannon, playerID);
            SpawnFireFxEverybody(muzzle.position, rotation, profile.FireFxPrefabName);
            TriggerCooldownVisualEverybody(cannon, CooldownSeconds);
        }

        public Transform FindCannonTransform(string name) => string.IsNullOrEmpty(name) ? null : transform.Find(CannonRootPath + "/" + name);
        public Transform FindMuzzle(Transform cannon) => cannon ? cannon.Find("Muzzle") : null;

        public void GetAimLimits(string name, out float minYaw, out float maxYaw, out float minPitch, out float maxPitch)
        {
            minYaw = MinYaw;
            maxYaw = MaxYaw;
            minPitch = MinPitch;
            maxPitch = MaxPitch;
        }

        /// <summary>The barrel's forward turned by yaw about its up axis and raised by pitch.</summary>
        public Vector3 ComputeWorldDirection(Transform cannon, string name, float pitch, float yaw)
        {
            Vector3 turned = Quaternion.AngleAxis(yaw, cannon.up) * cannon.forward;
            Vector3 side = Vector3.Cross(cannon.up, turned);
            return (Quaternion.AngleAxis(-pitch, side) * turned).normalized;
        }

        public void EnsureDefaultAmmoProfiles()
        {
            if (_ammoProfiles.Count != 0) return;
            foreach ((string ammo, string kind, float speed) in new[] { ("Stone", "stone", 42f), ("Grausten", "grausten", 44f), ("Iron", "iron", 48f), ("Blackmetal", "blackmetal", 50f), ("Bomb", "bomb", 38f) })
                _ammoProfiles.Add(new AmmoProfile
                {
                    AmmoItemPrefabName = "Cannonball" + ammo + "_DO", ProjectilePrefabName = "projectile_cannonball_" + kind + "_DO",
                    FireFxPrefabName = "fx_cannon_fire_DO", Speed = speed, PitchDegrees = 2f
                });
        }

        public AmmoProfile GetAmmoProfile(int index) => index >= 0 && index < _ammoProfiles.Count ? _ammoProfiles[index] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnProjectileServer(Vector3 position, Quaternion rotation, Vector3 velocity, string prefab, Character owner, string cannon, long player)
        {
            GameObject projectilePrefab = ZNetScene.instance.GetPrefab(prefab);
            if (!projectilePrefab) return;
            GameObject shot = Instantiate(projectilePrefab, position, rotation);
            shot.GetComponent<Projectile>().Setup(owner, velocity, 0f, null, null, null);
        }

        private void SpawnFireFxEverybody(Vector3 position, Quaternion rotation, string prefab) =>
            _hostNview.InvokeRPC(ZRoutedRpc.Everybody, "DO_CannonFireFx", position, rotation, prefab);

        private void TriggerCooldownVisualEverybody(string cannon, float duration) =>
            _hostNview.InvokeRPC(ZRoutedRpc.Everybody, "DO_CannonCooldown", cannon, duration);

        private void RPC_FireFx(long sender, Vector3 position, Quaternion rotation, string prefab)
        {
            GameObject fx = ZNetScene.instance.GetPrefab(prefab);
            if (fx) Instantiate(fx, position, rotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RPC_Cooldown(long sender, string cannonName, float duration) => ReloadingUntil[cannonName] = Time.time + duration;
    }
}
