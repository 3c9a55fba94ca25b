/*
 * Stand-in for the Unity engine's physics queries. Colliders are boxes and capsules in their
 * transform's frame, and the queries test every enabled collider of the active scene against
 * them geometrically. Rigidbodies hold their pose (their transform's), velocities and sleep
 * state; the game's own code moves them, the stand-in integrates nothing.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 min, Vector3 max) { this.min = min; this.max = max; }
        public Vector3 center => (min + max) * 0.5f;
        public Vector3 size => max - min;
    }

    public struct LayerMask
    {
        /// <summary>The project's layer table, as the game's project settings name its layers.</summary>
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "smoke", "", ""
        };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool isEnabled = true;
        public bool isTrigger;

        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }

        /// <summary>The point of the collider nearest to point; point itself when inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 point);

        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal);

        internal Vector3 Corner(float x, float y, float z, Vector3 center, Vector3 size) =>
            transform.TransformPoint(center + Vector3.Scale(size, new Vector3(x, y, z)) * 0.5f);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = Corner((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1, center, size);
                    min = new Vector3(Math.Min(min.x, corner.x), Math.Min(min.y, corner.y), Math.Min(min.z, corner.z));
                    max = new Vector3(Math.Max(max.x, corner.x), Math.Max(max.y, corner.y), Math.Max(max.z, corner.z));
                }
                return new Bounds(min, max);
            }
        }

        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point), half = size * 0.5f;
            return transform.TransformPoint(new Vector3(
                Mathf.Clamp(local.x, center.x - half.x, center.x + half.x),
                Mathf.Clamp(local.y, center.y - half.y, center.y + half.y),
                Mathf.Clamp(local.z, center.z - half.z, center.z + half.z)));
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            // Slab test in the box's frame; the ray parameter stays in world metres.
            Vector3 scale = transform.lossyScale;
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformDirection(direction);
            d = new Vector3(d.x / scale.x, d.y / scale.y, d.z / scale.z);
            float near = 0f, far = maxDistance;
            int axisHit = -1;
            float sign = 0f;
            distance = 0f;
            normal = default;
            for (int axis = 0; axis < 3; axis++)
            {
                float start = axis == 0 ? o.x : axis == 1 ? o.y : o.z, step = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * 0.5f;
                if (Math.Abs(step) < 1e-9f)
                {
                    if (start < -half || start > half) return false;
                    continue;
                }
                float t1 = (-half - start) / step, t2 = (half - start) / step, face = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); face = 1f; }
                if (t1 > near) { near = t1; axisHit = axis; sign = face; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A ray starting inside the box hits it at distance 0, as the engine reports.
            distance = near;
            Vector3 local = axisHit < 0 ? -d : new Vector3(axisHit == 0 ? sign : 0f, axisHit == 1 ? sign : 0f, axisHit == 2 ? sign : 0f);
            normal = transform.TransformDirection(new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z)).normalized;
            return true;
        }
    }

    /// <summary>A capsule along the local y axis.</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        private float Radius => radius * Math.Max(transform.lossyScale.x, transform.lossyScale.z);

        private (Vector3 Bottom, Vector3 Top) Segment()
        {
            float half = Math.Max(0f, height * 0.5f - radius);
            return (transform.TransformPoint(center - Vector3.up * half), transform.TransformPoint(center + Vector3.up * half));
        }

        public override Bounds bounds
        {
            get
            {
                (Vector3 bottom, Vector3 top) = Segment();
                var extent = new Vector3(Radius, Radius, Radius);
                return new Bounds(new Vector3(Math.Min(bottom.x, top.x), Math.Min(bottom.y, top.y), Math.Min(bottom.z, top.z)) - extent,
                    new Vector3(Math.Max(bottom.x, top.x), Math.Max(bottom.y, top.y), Math.Max(bottom.z, top.z)) + extent);
            }
        }

        public override Vector3 ClosestPoint(Vector3 point)
        {
            (Vector3 bottom, Vector3 top) = Segment();
            Vector3 axis = Physics.ClosestOnSegment(point, bottom, top), offset = point - axis;
            return offset.magnitude <= Radius ? point : axis + offset.normalized * Radius;
        }

        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            // The distance from the ray to the capsule's axis is convex along the ray: find its
            // minimum, then the first point at the radius by bisection.
            (Vector3 bottom, Vector3 top) = Segment();
            float Gap(float t) => (origin + direction * t - Physics.ClosestOnSegment(origin + direction * t, bottom, top)).magnitude;
            float low = 0f, high = maxDistance;
            for (int i = 0; i < 60; i++)
            {
                float a = low + (high - low) / 3f, b = high - (high - low) / 3f;
                if (Gap(a) <= Gap(b)) high = b; else low = a;
            }
            float nearest = (low + high) * 0.5f;
            distance = 0f;
            normal = default;
            if (Gap(nearest) > Radius) return false;
            float outside = 0f, inside = nearest;
            if (Gap(0f) > Radius)
            {
                for (int i = 0; i < 40; i++)
                {
                    float middle = (outside + inside) * 0.5f;
                    if (Gap(middle) > Radius) outside = middle; else inside = middle;
                }
            }
            else inside = 0f;
            distance = inside;
            Vector3 point = origin + direction * inside;
            normal = (point - Physics.ClosestOnSegment(point, bottom, top)).normalized;
            return true;
        }
    }

    public sealed class Rigidbody : Component
    {
        private bool sleeping;
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        /// <summary>
        /// Reads and writes the transform directly, so a move shows at once; Unity's
        /// Rigidbody.position sets the body's pose, which reaches the transform only at the next
        /// physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set { transform.position = value; sleeping = false; } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; sleeping = false; } }

        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; linearVelocity = angularVelocity = Vector3.zero; }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;

        /// <summary>
        /// Does nothing here, since these queries read each collider's transform at the moment they
        /// run; Unity's SyncTransforms pushes pending transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 unit = direction.normalized;
            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (collider.Raycast(origin, unit, maxDistance, out float distance, out Vector3 normal))
                    results[count++] = new RaycastHit { collider = collider, distance = distance, point = origin + unit * distance, normal = normal };
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Only the first 256 hits that RaycastNonAlloc finds are compared, so with more
            // colliders on the ray the nearest one can be missed; Unity's Raycast returns the
            // nearest hit of all.
            var hits = new RaycastHit[256];
            int count = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            for (int i = 0; i < count; i++)
                if (!hitInfo.collider || hits[i].distance < hitInfo.distance) hitInfo = hits[i];
            return count > 0;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if ((collider.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Samples the capsule's axis finely enough that no collider slips between two spheres.
            int steps = Math.Max(1, (int)Math.Ceiling((end - start).magnitude / (radius * 0.25f)));
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 point = Vector3.Lerp(start, end, i / (float)steps);
                    if ((collider.ClosestPoint(point) - point).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }

        internal static Vector3 ClosestOnSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float square = ab.sqrMagnitude;
            return square < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / square);
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
                if (collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0 && (withTriggers || !collider.isTrigger))
                    yield return collider;
        }
    }
}
