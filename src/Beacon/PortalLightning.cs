/*
 * Draws short flickering bolts on the ring of a portal's flame particle system and brightens a
 * light with each strike. Attach builds a pool of six LineRenderers in the flames' local space.
 * While the surrounding EffectFade is above zero, Update fires a bolt into the oldest slot every
 * 0.06 to 0.28 seconds and fades the live bolts. Each strike sets flash to 1, which LateUpdate
 * turns into extra light intensity until it decays. The light's base intensity is tracked, so
 * changes from elsewhere are kept and the base is put back on disable or destroy.
 */
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Beacon
{
    // Short lightning bolts along the ring of the portal flames, each one briefly
    // brightening the portal light.
    internal sealed class PortalLightning : MonoBehaviour
    {
        private const int Bolts = 6;
        private const int Points = 9;

        private static readonly AccessTools.FieldRef<EffectFade, float> FadeLevel = AccessTools.FieldRefAccess<EffectFade, float>("m_intensity");
        private static readonly Color Bolt = new Color(2.2f, 1.9f, 3.2f, 1f);
        /// <summary>
        /// One material shared by every instance. It is copied from the sparks material of the
        /// first Attach call, and later calls reuse it.
        /// </summary>
        private static Material boltMaterial;

        /// <summary>
        /// Ring buffer of bolts; born and life hold each slot's start time and lifetime.
        /// </summary>
        private readonly LineRenderer[] lines = new LineRenderer[Bolts];
        private readonly float[] born = new float[Bolts];
        private readonly float[] life = new float[Bolts];
        private readonly Vector3[] points = new Vector3[Points];

        private Vector3 centre;
        private float radius;
        private float next;
        private float flash;
        private int cursor;

        private Light glow;
        private EffectFade fade;
        /// <summary>
        /// -1 means not yet recorded. glowSet is the intensity this component last wrote, used to
        /// tell its own writes from others'.
        /// </summary>
        private float glowBase = -1f;
        private float glowSet = -1f;

        internal static PortalLightning Attach(ParticleSystem flames, Material sparks, Light light)
        {
            if (!boltMaterial)
            {
                boltMaterial = new Material(sparks)
                {
                    name = "TalverixShipBeacon bolt",
                    color = Bolt
                };
            }

            ParticleSystem.ShapeModule shape = flames.shape;
            PortalLightning lightning = flames.gameObject.AddComponent<PortalLightning>();
            // Ring centre and radius come from the emitter shape. They work as local positions
            // because each bolt is parented to the flames and useWorldSpace is off.
            lightning.centre = shape.position;
            lightning.radius = shape.radius;
            lightning.glow = light;
            // May be null; Update then treats the intensity as 1.
            lightning.fade = flames.GetComponentInParent<EffectFade>();

            for (int i = 0; i < Bolts; i++)
            {
                GameObject bolt = new GameObject("TalverixShipBeacon bolt");
                bolt.transform.SetParent(flames.transform, false);
                LineRenderer line = bolt.AddComponent<LineRenderer>();
                line.sharedMaterial = boltMaterial;
                line.useWorldSpace = false;
                line.positionCount = Points;
                line.widthMultiplier = 0.055f;
                line.widthCurve = new AnimationCurve(new Keyframe(0, 0.4f), new Keyframe(0.5f, 1.0f), new Keyframe(1, 0.3f));
                line.numCapVertices = 0;
                line.alignment = LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Hidden until Strike picks the slot.
                line.enabled = false;
                lightning.lines[i] = line;
            }

            return lightning;
        }

        private void Update()
        {
            float intensity = fade ? FadeLevel(fade) : 1f;
            float now = Time.time;

            if (intensity > 0 && now >= next)
            {
                Strike(now);
                // Lives last at most 0.16 s and gaps are at least 0.06 s, so no more than three
                // bolts are ever live. The six-slot ring therefore never cuts a visible bolt
                // short.
                next = now + Random.Range(0.06f, 0.28f);
            }

            for (int i = 0; i < Bolts; i++)
            {
                LineRenderer line = lines[i];

                if (!line.enabled)
                    continue;

                // 0 at birth, 1 at the end of its life.
                float lifeRatio = (now - born[i]) / life[i];

                if (lifeRatio >= 1 || intensity <= 0)
                {
                    line.enabled = false;
                    continue;
                }

                // Bright at first, fading out faster towards the end.
                Color color = Color.white;
                // For example, halfway through (ratio 0.5) alpha is 0.75 times the intensity; at
                // 0.9 it is 0.19.
                color.a = (1 - lifeRatio * lifeRatio) * intensity;
                line.startColor = line.endColor = color;
            }

            // Flash decays from 1 to 0 in about a sixth of a second.
            flash = Mathf.MoveTowards(flash, 0, Time.deltaTime * 6);
        }

        private void LateUpdate()
        {
            if (!glow)
                return;

            // If something else changed the light since this component last wrote it, that value
            // becomes the new base, so the flash scales it rather than overriding it.
            if (glow.intensity != glowSet)
                glowBase = glow.intensity;

            // For example, a base of 2 gives 3.2 at full flash and 2 once flash reaches 0.
            glowSet = glowBase * (1 + 0.6f * flash);
            glow.intensity = glowSet;
        }

        private void Strike(float now)
        {
            LineRenderer bolt = lines[cursor];
            born[cursor] = now;
            life[cursor] = Random.Range(0.08f, 0.16f);
            // The cursor moves on, so the oldest slot is reused next.
            cursor = (cursor + 1) % Bolts;

            // Random starting point on the ring.
            float angle = Random.Range(0f, Mathf.PI * 2);

            // About a quarter of strikes go inward; the rest arc along the ring.
            if (Random.value < 0.25f)
            {
                // Inward: from the ring part of the way towards the centre.
                Vector3 start = centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * radius;
                Vector3 end = Vector3.Lerp(start, centre, Random.Range(0.3f, 0.55f));
                // Perpendicular to the bolt within the ring plane, used to jitter the middle
                // points sideways; the end points keep an offset of 0.
                Vector3 side = Vector3.Cross(end - start, Vector3.forward).normalized;

                for (int i = 0; i < Points; i++)
                {
                    float t = i / (float)(Points - 1);
                    float offset = i == 0 || i == Points - 1 ? 0 : Random.Range(-0.08f, 0.08f);
                    points[i] = Vector3.Lerp(start, end, t) + side * offset + Vector3.forward * Random.Range(-0.04f, 0.04f);
                }
            }
            else
            {
                // Arc along the ring: both ends on it, the points between jittered.
                float span = Random.Range(15f, 40f) * Mathf.Deg2Rad * (Random.value < 0.5f ? -1 : 1);

                for (int i = 0; i < Points; i++)
                {
                    float t = i / (float)(Points - 1);
                    float current = angle + span * t;
                    bool edge = i == 0 || i == Points - 1;
                    // End points sit exactly on the ring; middle points wander up to 0.1 radially
                    // and 0.06 in depth.
                    float distance = radius + (edge ? 0 : Random.Range(-0.1f, 0.1f));
                    points[i] = centre + new Vector3(Mathf.Cos(current) * distance, Mathf.Sin(current) * distance, edge ? 0 : Random.Range(-0.06f, 0.06f));
                }
            }

            bolt.SetPositions(points);
            // Starts fully opaque; Update lowers the alpha from the next frame on.
            bolt.startColor = bolt.endColor = Color.white;
            bolt.enabled = true;
            flash = 1;
        }

        private void OnDisable()
        {
            foreach (LineRenderer line in lines)
            {
                if (line)
                    line.enabled = false;
            }

            flash = 0;
            RestoreGlow();
        }

        // The light is only restored if nothing else has changed it since.
        private void RestoreGlow()
        {
            if (glow && glowBase >= 0 && glow.intensity == glowSet)
                glow.intensity = glowBase;

            // Forgets the written value, so the next LateUpdate reads the current intensity as the
            // new base.
            glowSet = -1;
        }

        private void OnDestroy()
        {
            // The bolts live on separate child objects, so they are destroyed along with this
            // component.
            foreach (LineRenderer line in lines)
            {
                if (line)
                    Destroy(line.gameObject);
            }

            RestoreGlow();
        }
    }
}
