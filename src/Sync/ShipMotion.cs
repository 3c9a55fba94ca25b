/*
 * Smooths the motion of ship hulls that another peer simulates, and carries the local player
 * standing on such a deck. A Harmony postfix on Ship.Awake attaches one ShipMotion per ship and
 * indexes it by its ZSyncTransform and its Rigidbody. The ClientSync prefix then sends every sync
 * step to UpdateShip. On the owner, UpdateShip handles parking and newly gained ownership;
 * elsewhere it samples the replicated pose into a small ring buffer, plays it back slightly in the
 * past and blends the hull toward that target. RideDeck reads previousPose and appliedPose from
 * the same fixed step, so it depends on UpdateShip having run first; processedAt records that.
 * ShipRegistry caches which prefabs are ships and clears that cache, together with Authority
 * state, when the world shuts down.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace JalneTix.Sync;

internal sealed class ShipMotion : MonoBehaviour
{
    private enum Anchor { None, Pov, Artisan }

    private struct Pose
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    private struct Sample
    {
        public double Time;
        public Pose Pose;
        public Vector3 Velocity;
        public Vector3 Angular;
    }

    /// <summary>
    /// Stable hash of the ZDO key whose bool marks the Pov anchor state.
    /// </summary>
    private static readonly int PovAnchor = "pt.anchor".GetStableHashCode();
    /// <summary>
    /// Static lookups used by the nested patches. Register uses Add, so registering the same sync
    /// or body twice throws; OnDestroy removes both entries.
    /// </summary>
    private static readonly Dictionary<ZSyncTransform, ShipMotion> BySync = new();
    private static readonly Dictionary<Rigidbody, ShipMotion> ByBody = new();

    /// <summary>
    /// Remote hulls are shown 0.08 s behind the newest sample, so two buffered samples usually
    /// bracket the target time.
    /// </summary>
    private const double PlaybackDelay = 0.08;
    private const float PredictionLimit = 0.125f;
    /// <summary>
    /// Time constant of the exponential blend toward the target. At dt = 0.02 the blend is 1 -
    /// e^(-0.444) ≈ 0.36 per step.
    /// </summary>
    private const float CorrectionSeconds = 0.045f;
    /// <summary>
    /// A jump larger than 6 m or 75° is treated as a teleport and placed directly rather than
    /// blended.
    /// </summary>
    private const float SnapDistance = 6f;
    private const float SnapAngle = 75f;
    /// <summary>
    /// Must stay a power of two, because buffer indices wrap with &amp; (Capacity - 1).
    /// </summary>
    private const int Capacity = 8;

    private Sample[] samples;
    /// <summary>
    /// head is the slot of the oldest sample; count is the number of valid samples after it.
    /// </summary>
    private int head;
    private int count;
    private ZNetView view;
    private ZSyncTransform sync;
    private Rigidbody body;
    private bool normalGravity;
    private bool artisanToggle;
    /// <summary>
    /// Fixed time of the last processed step. It prevents double processing within one step and
    /// lets RideDeck check freshness.
    /// </summary>
    private double processedAt = double.NegativeInfinity;
    private bool wasMine;
    private bool parked;
    /// <summary>
    /// Set when authority is freshly gained; StartPhysics consumes it once to load speed and rudder
    /// from the ZDO.
    /// </summary>
    private bool seedControls;
    private long source;
    private Anchor anchor;
    /// <summary>
    /// True only when previousPose → appliedPose describes a continuous move made in the current
    /// step, which makes it safe for RideDeck to carry passengers.
    /// </summary>
    private bool carriedPose;
    private Pose previousPose;
    private Pose appliedPose;

    private void Register(ZNetView netView, Rigidbody rigidbody, ZSyncTransform transformSync)
    {
        view = netView;
        sync = transformSync;
        body = rigidbody;
        // Original gravity setting, restored when a parked ship is released.
        normalGravity = body.useGravity;
        wasMine = view.IsOwner();
        // True only when the option is on and the hull has that child path.
        artisanToggle = SyncModule.RecognizeArtisanAnchor && transform.Find("Upgrades/Anchor/AnchorToggle");
        BySync.Add(sync, this);
        ByBody.Add(body, this);
        Authority.Watch(view.GetZDO());
    }

    private void OnDestroy()
    {
        if (sync is not null) BySync.Remove(sync);
        if (body is not null) ByBody.Remove(body);
    }

    private Anchor ReadAnchor(ZDO zdo)
    {
        // Pov is checked first, so it wins when both anchor kinds are set.
        if (SyncModule.RecognizePovAnchor && zdo.GetBool(PovAnchor)) return Anchor.Pov;
        if (artisanToggle && zdo.GetInt(ZDOVars.s_state) != 0) return Anchor.Artisan;
        return Anchor.None;
    }

    private void HaltBody()
    {
        body.useGravity = false;
        // Gravity is always switched off; velocities are cleared only on an awake, non-kinematic
        // body.
        if (body.isKinematic || body.IsSleeping()) return;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.Sleep();
    }

    private void Place(Pose pose)
    {
        body.position = pose.Position;
        body.rotation = pose.Rotation;
        // Rigidbody and transform are both written, and transforms are synced, so colliders match
        // the new pose for the rest of this step.
        transform.SetPositionAndRotation(pose.Position, pose.Rotation);
        Physics.SyncTransforms();
    }

    /// <summary>
    /// The return value decides whether the original ClientSync runs: true lets it run, false
    /// suppresses it because this method already placed the hull.
    /// </summary>
    private bool UpdateShip(float dt)
    {
        if (!view.IsValid()) return true;
        ZDO zdo = view.GetZDO();
        double now = Time.fixedTimeAsDouble;

        if (zdo.IsOwner())
        {
            // First visit in a new step clears the flag; the lease branch below may set it again.
            if (processedAt != now) carriedPose = false;
            if (Authority.IsParked(zdo))
            {
                // The stored pose is applied only when entering the parked state; after that the
                // hull is just held still.
                if (!parked) Place(new Pose { Position = zdo.GetPosition(), Rotation = zdo.GetRotation() });
                HaltBody();
                parked = true;
            }
            else
            {
                if (parked)
                {
                    body.useGravity = normalGravity;
                    parked = false;
                }

                // Runs only on the first owner step after another peer held the ship.
                if (!wasMine && SyncModule.Lease.Value && ModCompatibility.IsModuleOnServer(Plugin.Guid))
                {
                    // Freshly acquired authority continues from the last replicated motion.
                    previousPose = new Pose { Position = body.position, Rotation = body.rotation };
                    if (!sync.m_syncBodyVelocity && !body.isKinematic)
                    {
                        Vector3 velocity = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
                        if (ReadAnchor(zdo) == Anchor.Pov) velocity.x = velocity.z = 0f;
                        body.linearVelocity = velocity;
                        // Angular velocity is reused only if the newest sample is at most 0.205 s
                        // old.
                        if (count != 0 && now - At(count - 1).Time <= PlaybackDelay + PredictionLimit)
                            body.angularVelocity = At(count - 1).Angular;
                    }
                    sync.SyncNow();
                    appliedPose = new Pose { Position = body.position, Rotation = body.rotation };
                    processedAt = now;
                    carriedPose = !RequiresSnap(appliedPose, previousPose);
                    seedControls = true;
                }
            }
            wasMine = true;
            // The buffer is discarded while owning, so stale samples are never interpolated after
            // ownership moves away.
            count = 0;
            return true;
        }

        wasMine = false;
        parked = false;
        seedControls = false;
        // These cases fall back to the original ClientSync.
        if (SyncModule.Dedicated || !SyncModule.Smoothing.Value || !zdo.HasOwner() ||
            !sync.m_syncPosition || !sync.m_syncRotation)
        {
            count = 0;
            carriedPose = false;
            return true;
        }
        // A second call in the same fixed step does nothing and still suppresses the original.
        if (processedAt == now) return false;
        processedAt = now;
        carriedPose = false;

        Anchor current = ReadAnchor(zdo);
        long owner = zdo.GetOwner();
        // Samples from a different owner or anchor mode are not continuous with the old ones, so
        // the buffer restarts.
        if (source != owner || anchor != current)
        {
            count = 0;
            source = owner;
            anchor = current;
        }

        Sample sample = ReadSample(zdo, now);
        previousPose = new Pose { Position = body.position, Rotation = body.rotation };
        if (RequiresSnap(sample.Pose, previousPose))
        {
            // After a snap, the buffer holds only the new sample and the hull goes straight to it.
            count = 0;
            Push(sample);
            appliedPose = sample.Pose;
        }
        else
        {
            Capture(sample);
            Pose target = Evaluate(now - PlaybackDelay);
            float blend = 1f - Mathf.Exp(-dt / CorrectionSeconds);
            appliedPose = new Pose
            {
                Position = Vector3.LerpUnclamped(previousPose.Position, target.Position, blend),
                Rotation = Quaternion.SlerpUnclamped(previousPose.Rotation, target.Rotation, blend)
            };
            carriedPose = true;
        }

        // Called every step so the physics engine does not add its own motion on top of the
        // applied pose.
        HaltBody();
        bool rescaled = ApplyScale(zdo);
        // Changes below 1 mm (squared 1e-6) and 0.06° are ignored. appliedPose then equals
        // previousPose, so deck carry moves nothing.
        bool moved = (appliedPose.Position - previousPose.Position).sqrMagnitude >= 1e-06f ||
            Quaternion.Angle(appliedPose.Rotation, previousPose.Rotation) >= 0.06f;
        if (moved || rescaled) Place(appliedPose);
        else appliedPose = previousPose;
        return false;
    }

    /// <summary>
    /// The vector scale is used first. If it is zero, the scalar scale is used, defaulting to the
    /// current x. Returns true only if the scale changed, so the caller re-places the hull.
    /// </summary>
    private bool ApplyScale(ZDO zdo)
    {
        if (!sync.m_syncScale) return false;
        Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale.Equals(Vector3.zero))
            scale = Vector3.one * zdo.GetFloat(ZDOVars.s_scaleScalarHash, transform.localScale.x);
        if (scale.Equals(transform.localScale)) return false;
        transform.localScale = scale;
        return true;
    }

    private static bool RequiresSnap(Pose next, Pose current)
    {
        return (next.Position - current.Position).sqrMagnitude > SnapDistance * SnapDistance ||
            Quaternion.Angle(next.Rotation, current.Rotation) > SnapAngle;
    }

    private Sample ReadSample(ZDO zdo, double now)
    {
        // The velocity key depends on m_syncBodyVelocity. Angular velocity is read only in that
        // mode; otherwise Capture derives it.
        Vector3 velocity = zdo.GetVec3(sync.m_syncBodyVelocity ? ZDOVars.s_bodyVelHash : ZDOVars.s_velHash, Vector3.zero);
        Vector3 angular = sync.m_syncBodyVelocity ? zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero) : Vector3.zero;
        if (anchor == Anchor.Pov)
        {
            // The Pov anchor keeps vertical bobbing but removes horizontal drift; the Artisan
            // anchor removes all motion.
            velocity.x = velocity.z = 0f;
        }
        else if (anchor == Anchor.Artisan)
        {
            velocity = angular = Vector3.zero;
        }
        return new Sample
        {
            Time = now,
            Pose = new Pose { Position = zdo.GetPosition(), Rotation = zdo.GetRotation() },
            Velocity = velocity,
            Angular = angular
        };
    }

    private void Capture(Sample sample)
    {
        if (count > 0)
        {
            Sample last = At(count - 1);
            // An identical repeat of the newest sample is skipped, so it cannot distort the time
            // spacing.
            if (last.Pose.Position.Equals(sample.Pose.Position) && last.Pose.Rotation.Equals(sample.Pose.Rotation) &&
                last.Velocity.Equals(sample.Velocity) && (!sync.m_syncBodyVelocity || last.Angular.Equals(sample.Angular)))
                return;

            double gap = sample.Time - last.Time;
            // Example: a 5° turn over a 0.02 s gap gives 5·0.01745/0.02 ≈ 4.36 rad/s, which is
            // clamped to 2.5.
            if (!sync.m_syncBodyVelocity && anchor != Anchor.Artisan && gap > 0d && gap <= 0.25)
            {
                // Without replicated angular velocity, derive it from consecutive rotations.
                Quaternion turn = sample.Pose.Rotation * Quaternion.Inverse(last.Pose.Rotation);
                turn.ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis yields 0–360°; values above 180 become negative so the shorter
                // direction is used.
                if (angle > 180f) angle -= 360f;
                if (Mathf.Abs(angle) > 0.01f)
                    sample.Angular = axis * Mathf.Clamp(angle * Mathf.Deg2Rad / (float)gap, -2.5f, 2.5f);
            }
            // After a gap longer than 0.3 s the older samples are dropped and the new one starts
            // the history.
            if (gap > 0.3) count = 0;
        }
        Push(sample);
    }

    private Sample At(int index) => samples[(head + index) & (Capacity - 1)];

    /// <summary>
    /// Allocates the buffer lazily. When it is full, the oldest sample is overwritten by advancing
    /// head.
    /// </summary>
    private void Push(Sample sample)
    {
        samples ??= new Sample[Capacity];
        if (count == Capacity)
        {
            head = (head + 1) & (Capacity - 1);
            count--;
        }
        samples[(head + count++) & (Capacity - 1)] = sample;
    }

    /// <summary>
    /// Requires count ≥ 1, which UpdateShip guarantees by pushing before it calls this. Example:
    /// samples at 1.00 and 1.02 with time 1.01 give t = 0.5. Past the newest sample, extrapolation
    /// is capped at 0.125 s, 2 m and 15°; 20 m/s × 0.125 s = 2.5 m is clamped to 2 m.
    /// </summary>
    private Pose Evaluate(double time)
    {
        Sample earlier = At(0);
        if (time <= earlier.Time) return earlier.Pose;
        for (int index = 1; index < count; index++)
        {
            Sample later = At(index);
            if (time <= later.Time)
            {
                float t = (float)((time - earlier.Time) / (later.Time - earlier.Time));
                return new Pose
                {
                    Position = Vector3.LerpUnclamped(earlier.Pose.Position, later.Pose.Position, t),
                    Rotation = Quaternion.SlerpUnclamped(earlier.Pose.Rotation, later.Pose.Rotation, t)
                };
            }
            earlier = later;
        }

        float ahead = Mathf.Min((float)(time - earlier.Time), PredictionLimit);
        Vector3 offset = Vector3.ClampMagnitude(earlier.Velocity * ahead, 2f);
        float spin = earlier.Angular.magnitude;
        Quaternion rotation = spin > 0.001f
            ? Quaternion.AngleAxis(Mathf.Min(spin * ahead * Mathf.Rad2Deg, 15f), earlier.Angular / spin) * earlier.Pose.Rotation
            : earlier.Pose.Rotation;
        return new Pose { Position = earlier.Pose.Position + offset, Rotation = rotation };
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    private static class TrackHull
    {
        private static void Postfix(Ship __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            // Attaches only when the view is valid, the body exists and a ZSyncTransform is
            // present.
            if (!___m_nview || !___m_nview.IsValid() || !___m_body ||
                !__instance.TryGetComponent(out ZSyncTransform transformSync)) return;
            __instance.gameObject.AddComponent<ShipMotion>().Register(___m_nview, ___m_body, transformSync);
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.ClientSync))]
    private static class ObserveHull
    {
        private static bool Prefix(ZSyncTransform __instance, float dt)
        {
            return !BySync.TryGetValue(__instance, out ShipMotion motion) || motion.UpdateShip(dt);
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OwnerSync))]
    private static class KeepParkedPose
    {
        private static bool Prefix(ZSyncTransform __instance)
        {
            // With server leasing active, OwnerSync is skipped for every tracked ship this machine
            // owns.
            return !SyncModule.ServerLeaseEnabled || !BySync.TryGetValue(__instance, out ShipMotion motion) ||
                !motion.view.IsValid() || !motion.view.IsOwner();
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    private static class StartPhysics
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Rigidbody ___m_body, ZNetView ___m_nview,
            ref Ship.Speed ___m_speed, ref float ___m_rudderValue)
        {
            if (!___m_nview || !___m_nview.IsValid()) return true;
            ZDO zdo = ___m_nview.GetZDO();
            // Parked ships skip the ship's whole physics update.
            if (Authority.IsParked(zdo)) return false;
            if (___m_body && ByBody.TryGetValue(___m_body, out ShipMotion motion) && motion.seedControls)
            {
                motion.seedControls = false;
                ___m_speed = (Ship.Speed)zdo.GetInt(ZDOVars.s_forward);
                ___m_rudderValue = zdo.GetFloat(ZDOVars.s_rudder);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyGroundForce))]
    private static class RideDeck
    {
        /// <summary>
        /// Skips the carry unless the local grounded, unattached player stands on a tracked hull
        /// whose continuous move was made in this same fixed step.
        /// </summary>
        private static bool Prefix(Character __instance, Rigidbody ___m_lastGroundBody,
            Rigidbody ___m_body, ref Rigidbody ___m_lastAttachBody)
        {
            if (!SyncModule.DeckCarry.Value || !SyncModule.Smoothing.Value ||
                __instance != Player.m_localPlayer || !___m_lastGroundBody ||
                !ByBody.TryGetValue(___m_lastGroundBody, out ShipMotion motion) ||
                !motion.view.IsValid() || !motion.carriedPose ||
                motion.processedAt != Time.fixedTimeAsDouble || !__instance.IsOnGround() ||
                __instance.IsAttached() || __instance.IsTeleporting()) return true;

            Pose before = motion.previousPose;
            Pose after = motion.appliedPose;
            // Maps the player into the hull's old local frame and back out through the new pose.
            // Example: with no rotation and the hull moving 0.5 m forward, the player moves 0.5 m
            // forward as well.
            Vector3 localPosition = Quaternion.Inverse(before.Rotation) * (___m_body.position - before.Position);
            Vector3 carried = after.Position + after.Rotation * localPosition;
            if ((carried - ___m_body.position).sqrMagnitude > 1e-08f) ___m_body.position = carried;
            ___m_lastAttachBody = null;
            // The original ground force still runs on the owner; on other peers the carry above
            // replaces it.
            return motion.view.IsOwner();
        }
    }
}

/// <summary>
/// Caches, per prefab hash, whether the prefab has a Ship component. A false result is cached too,
/// but nothing is cached while the scene or the prefab is unavailable.
/// </summary>
internal static class ShipRegistry
{
    private static readonly Dictionary<int, bool> Ships = new();

    internal static bool IsShip(ZDO zdo)
    {
        if (zdo is null) return false;
        int prefab = zdo.GetPrefab();
        if (Ships.TryGetValue(prefab, out bool known)) return known;
        if (!ZNetScene.instance) return false;
        GameObject prototype = ZNetScene.instance.GetPrefab(prefab);
        if (!prototype) return false;
        known = prototype.TryGetComponent<Ship>(out _);
        Ships.Add(prefab, known);
        return known;
    }

    internal static bool TryGetDeck(long peerUid, out ZDOID ship)
    {
        return Authority.TryGetDeck(peerUid, out ship);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))]
    private static class ResetWorld
    {
        private static void Postfix()
        {
            // Cleared on shutdown so the next world resolves prefabs again.
            Ships.Clear();
            Authority.Reset();
        }
    }
}
