/*
 * Finds a spot on a ship's deck where a portal can stand. It tries fixed offsets across the float
 * collider in order and casts a ray down through each one. The first hit that belongs to this
 * ship, faces up, sits above the water and has room for a standing capsule wins. It returns false
 * if no sample passes.
 */
using UnityEngine;

namespace JalneTix.Beacon
{
    // Finds a standing spot on the deck for the portal. Sampled relative to the hull,
    // so it stays put as the boat rolls.
    internal static class Deck
    {
        /// <summary>
        /// Fractions of the float collider's size in x and z, tried in order, with the centre last.
        /// For example (0.19, 0.18) on a hull 4 wide and 20 long lands 0.76 to the side and 3.6
        /// along the length from the collider centre.
        /// </summary>
        private static readonly Vector2[] Samples =
        {
            new Vector2(0f, 0.18f), new Vector2(0.19f, 0.18f), new Vector2(-0.19f, 0.18f),
            new Vector2(0f, -0.18f), new Vector2(0.19f, -0.18f), new Vector2(-0.19f, -0.18f),
            new Vector2(0f, 0.33f), new Vector2(0f, -0.33f), Vector2.zero
        };

        /// <summary>
        /// Shared hit buffer: a ray that meets more than 32 colliders keeps only 32 of them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private static readonly int Solids = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain", "vehicle");

        // Cast a ray down from above the hull and keep the nearest upward surface that
        // belongs to this ship and is high enough to stand on.
        internal static bool TryFind(Ship ship, out Vector3 position)
        {
            position = default;
            BoxCollider hull = ship.m_floatCollider;

            if (!hull)
                return false;

            Rigidbody body = ship.GetComponent<Rigidbody>();

            foreach (Vector2 sample in Samples)
            {
                Vector3 spot = hull.transform.TransformPoint(hull.center + new Vector3(sample.x * hull.size.x, 0, sample.y * hull.size.z));
                float sea = Floating.GetLiquidLevel(spot, 1f, LiquidType.All);
                // The ray starts 6 above the sample or 3 above the sea, whichever is higher, and
                // reaches 9 down. RaycastNonAlloc returns hits in no set order, which is why the
                // loop below searches for the nearest.
                int count = Physics.RaycastNonAlloc(new Vector3(spot.x, Mathf.Max(spot.y + 6f, sea + 3f), spot.z), Vector3.down, Hits, 9f, ~4, QueryTriggerInteraction.Ignore);
                RaycastHit best = default;

                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = Hits[i];
                    Collider hitCollider = hit.collider;

                    // The float collider is not something to stand on.
                    if (hitCollider == hull)
                        continue;

                    // Accepts colliders on the ship's own rigidbody or under its Ship component;
                    // && binds tighter than ||, so the Ship test still applies when there is no
                    // body.
                    if (body && hitCollider.attachedRigidbody == body || hitCollider.GetComponentInParent<Ship>() == ship)
                    {
                        if (!best.collider || hit.distance < best.distance)
                            best = hit;
                    }
                }

                // Upward facing, above the sea, and open above the chosen point.
                if (!best.collider || best.normal.y < 0.65f || best.point.y < sea + 0.1f)
                    continue;

                Vector3 feet = best.point + Vector3.up * 0.15f;

                // With a radius of 0.3, the capsule centres lie 0.47 and 1.63 above the hit point,
                // so it spans 0.17 to 1.93. That keeps the deck surface itself out of the check,
                // and any solid inside the capsule rejects the spot.
                if (Physics.CheckCapsule(feet + Vector3.up * 0.32f, feet + Vector3.up * 1.48f, 0.3f, Solids, QueryTriggerInteraction.Ignore))
                    continue;

                position = feet;
                return true;
            }

            return false;
        }
    }
}
