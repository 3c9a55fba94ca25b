/*
 * Tints every particle system, non-particle renderer and light under a portal root toward a
 * sea-blue palette, and records each original value so Restore can put it back. Add walks the root
 * in three passes. Particle systems get new start, lifetime and speed colors and an optional
 * inward drift force. Other renderers get per-slot property blocks, and lights get a hue of the
 * same brightness. Flame particles whose material uses a color overlay are hidden and replaced by
 * a PortalLightning component built from the sparks material and the first light. The three lists
 * filled by Add are the only state, and Restore walks the same lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalneTix.Beacon;

/// <summary>Recolors the vanilla portal in a local material block; every original block returns on exit.</summary>
internal sealed class PortalPalette
{
    /// <summary>
    /// Core is the hue that Tint scales. Its luma is about 0.694 (0.2126·0.169 + 0.7152·0.831 +
    /// 0.0722·0.878), which is the divisor in every Tint call that uses Core.
    /// </summary>
    internal static readonly Color Core = new Color32(43, 212, 224, 255);
    /// <summary>
    /// Dark end of the ramp that Recolor blends toward Core for sea start colors. A start color
    /// whose brightest channel is 0 gets the Edge hue, and one whose brightest channel is 1 gets
    /// the Core hue.
    /// </summary>
    internal static readonly Color Edge = new Color32(21, 82, 141, 255);
    /// <summary>
    /// Color properties a material slot may expose. Only those the material actually has are
    /// written, and a slot with none of them is neither touched nor recorded.
    /// </summary>
    private static readonly int[] TintProperties =
    {
        Shader.PropertyToID("_Color"), Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_EmissionColor"), Shader.PropertyToID("_EmissiveColor"), Shader.PropertyToID("_ColorA"), Shader.PropertyToID("_ColorB"),
    };
    private readonly List<ParticleStyle> particles = new List<ParticleStyle>();
    private readonly List<MaterialStyle> materials = new List<MaterialStyle>();
    private readonly List<(Light Light, Color Original)> lights = new List<(Light, Color)>();
    /// <summary>
    /// Scratch block reused across slots and renderers. It is refilled by GetPropertyBlock before
    /// the first write of each slot and then pushed back with SetPropertyBlock.
    /// </summary>
    private MaterialPropertyBlock work;

    internal void Add(GameObject root, Vector3 inward)
    {
        // The last particle renderer whose shared material name starts with portal_sparcs supplies
        // the material for the replacement lightning. If none matches, flames stay visible.
        Material sparks = null;
        foreach (var renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(includeInactive: true))
        {
            if (renderer.sharedMaterial && renderer.sharedMaterial.name.StartsWith("portal_sparcs"))
            {
                sparks = renderer.sharedMaterial;
            }
        }
        // First light under the root, active or not, or null. It is handed to PortalLightning.
        var glow = root.GetComponentInChildren<Light>(includeInactive: true);
        foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(includeInactive: true))
        {
            TintParticles(particle, inward, sparks, glow);
        }
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(includeInactive: true))
        {
            // Particle renderers are skipped because their colors are handled through the particle
            // modules above.
            if (renderer is not ParticleSystemRenderer)
            {
                TintMaterials(renderer);
            }
        }
        foreach (var light in root.GetComponentsInChildren<Light>(includeInactive: true))
        {
            // The untinted color is stored before the write so Restore can reinstate it.
            lights.Add((light, light.color));
            // Tint keeps the light's luma. A white light (luma 1) becomes about (0.24, 1.20,
            // 1.27), so green and blue go above 1.
            light.color = Tint(Core, light.color);
        }
    }

    // The vanilla flame uses an rgbk "portal_ash" silhouette as its color overlay and a
    // separate additive sparks renderer: the particle tint cannot touch either, so
    // the sea state hides the flame and paints its own lightning in its place.
    private void TintParticles(ParticleSystem particle, Vector3 inward, Material sparks, Light glow)
    {
        var main = particle.main;
        var lifetime = particle.colorOverLifetime;
        var speed = particle.colorBySpeed;
        // Snapshot of the original modules. Lifetime and speed gradients are copied below only
        // when their modules are enabled.
        var style = new ParticleStyle
        {
            Particle = particle, Start = main.startColor, HasLifetime = lifetime.enabled, HasSpeed = speed.enabled,
        };
        // Lifetime and speed colors are made colorless. Multiplied onto the sea start color, they
        // change only brightness and alpha, not hue.
        main.startColor = Recolor(style.Start, sea: true);
        if (style.HasLifetime)
        {
            style.Lifetime = lifetime.color;
            lifetime.color = Recolor(style.Lifetime, sea: false);
        }
        if (style.HasSpeed)
        {
            style.Speed = speed.color;
            speed.color = Recolor(style.Speed, sea: false);
        }
        // A renderer counts as flames only when a sparks material was found and its own material
        // has the _COLOROVERLAY_ON keyword.
        if (sparks && particle.TryGetComponent(out ParticleSystemRenderer renderer)
            && renderer.sharedMaterial && Array.IndexOf(renderer.sharedMaterial.shaderKeywords, "_COLOROVERLAY_ON") >= 0)
        {
            style.Flames = renderer;
            // The prior enabled state is kept so Restore does not show a renderer that was hidden
            // before.
            style.FlamesShown = renderer.enabled;
            renderer.enabled = false;
            style.Lightning = PortalLightning.Attach(particle, sparks, glow);
        }
        // A zero inward vector means no drift. Otherwise a world-space force of 0.6 × inward is
        // applied, so inward (0, 0, -1) gives (0, 0, -0.6). The earlier force settings are saved
        // first.
        if (inward != Vector3.zero)
        {
            var force = particle.forceOverLifetime;
            style.HasDrift = true;
            style.HadForce = force.enabled;
            style.ForceSpace = force.space;
            style.ForceX = force.x;
            style.ForceY = force.y;
            style.ForceZ = force.z;
            force.space = ParticleSystemSimulationSpace.World;
            force.x = inward.x * 0.6f;
            force.y = inward.y * 0.6f;
            force.z = inward.z * 0.6f;
            force.enabled = true;
        }
        // Every particle system is recorded, because its start color is always overwritten.
        particles.Add(style);
    }

    /// <summary>Tints every known tint property of each material slot in a property block.</summary>
    private void TintMaterials(Renderer renderer)
    {
        var shared = renderer.sharedMaterials;
        for (var slot = 0; slot < shared.Length; slot++)
        {
            var material = shared[slot];
            if (!material)
            {
                continue;
            }
            var captured = false;
            MaterialPropertyBlock original = null;
            foreach (var property in TintProperties)
            {
                if (!material.HasColor(property))
                {
                    continue;
                }
                // Property blocks are read only for a slot that has at least one tint property.
                if (!captured)
                {
                    work ??= new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(work, slot);
                    // If the slot already has its own block, a copy is kept as Original. Otherwise
                    // Original stays null and the scratch block is filled from the renderer-wide
                    // block instead.
                    if (!work.isEmpty)
                    {
                        original = new MaterialPropertyBlock();
                        renderer.GetPropertyBlock(original, slot);
                    }
                    else
                    {
                        renderer.GetPropertyBlock(work);
                    }
                    captured = true;
                }
                // An existing override wins over the material value, so the tint starts from what
                // the renderer actually shows.
                var color = work.HasColor(property) ? work.GetColor(property) : material.GetColor(property);
                work.SetColor(property, Tint(Core, color));
            }
            if (!captured)
            {
                continue;
            }
            renderer.SetPropertyBlock(work, slot);
            // Recorded only after the tinted block is applied, so Restore touches just the slots
            // that changed.
            materials.Add(new MaterialStyle { Renderer = renderer, Slot = slot, Original = original });
        }
    }

    /// <summary>
    /// Undoes Add in order: material slots, then lights, then particle systems. Objects destroyed
    /// since Add fail Unity's truth check and are skipped.
    /// </summary>
    internal void Restore()
    {
        foreach (var item in materials)
        {
            if (item.Renderer)
            {
                // A null Original clears the per-slot block, so the slot falls back to its shared
                // material values.
                item.Renderer.SetPropertyBlock(item.Original, item.Slot);
            }
        }
        foreach (var (light, original) in lights)
        {
            if (light)
            {
                light.color = original;
            }
        }
        foreach (var style in particles)
        {
            var particle = style.Particle;
            if (!particle)
            {
                continue;
            }
            var main = particle.main;
            main.startColor = style.Start;
            if (style.HasLifetime)
            {
                var lifetime = particle.colorOverLifetime;
                lifetime.color = style.Lifetime;
            }
            if (style.HasSpeed)
            {
                var speed = particle.colorBySpeed;
                speed.color = style.Speed;
            }
            // Lightning is destroyed only inside this branch, because it is only attached when
            // flames were hidden.
            if (style.Flames)
            {
                style.Flames.enabled = style.FlamesShown;
                if (style.Lightning)
                {
                    UnityEngine.Object.Destroy(style.Lightning);
                }
            }
            // The force module is restored only where Add changed it, that is, where inward was
            // nonzero.
            if (style.HasDrift)
            {
                var force = particle.forceOverLifetime;
                force.space = style.ForceSpace;
                force.x = style.ForceX;
                force.y = style.ForceY;
                force.z = style.ForceZ;
                force.enabled = style.HadForce;
            }
            // Live particles would otherwise keep their tinted colors until they disappear.
            particle.Clear(false);
        }
    }

    /// <summary>One hue with the original strength.</summary>
    internal static Color Tint(Color palette, Color original)
    {
        // Scales the palette so its luma matches the original's. A gray 0.5 original gives ratio
        // 0.5/0.694 ≈ 0.72 and color (0.12, 0.60, 0.63), and black stays black.
        var ratio = Luma(original) / Luma(palette);
        return new Color(palette.r * ratio, palette.g * ratio, palette.b * ratio, original.a);
    }

    private static float Luma(Color color) => 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;

    /// <summary>Preserves alpha. Sea: Edge to Core by brightness, original strength.
    /// Otherwise a colorless glow at the original's brightest channel.</summary>
    private static Color Recolor(Color original, bool sea)
    {
        // For sea, the brightest channel picks the point between Edge and Core. Otherwise it
        // becomes a gray: (0.8, 0.3, 0.1, 0.5) turns into (0.8, 0.8, 0.8, 0.5).
        var level = original.maxColorComponent;
        var color = sea ? Tint(Color.Lerp(Edge, Core, level), original) : new Color(level, level, level);
        color.a = original.a;
        return color;
    }

    /// <summary>
    /// Rebuilds the MinMaxGradient in the same mode with each color or gradient recolored.
    /// Single-color mode, and any other mode, goes through default.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient original, bool sea)
    {
        switch (original.mode)
        {
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Recolor(original.colorMin, sea), Recolor(original.colorMax, sea));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Recolor(original.gradientMin, sea), Recolor(original.gradientMax, sea));
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                // The single-gradient constructor sets Gradient mode, so the authored mode is set
                // again to keep RandomColor.
                return new ParticleSystem.MinMaxGradient(Recolor(original.gradient, sea)) { mode = original.mode };
            default:
                return new ParticleSystem.MinMaxGradient(Recolor(original.color, sea));
        }
    }

    /// <summary>Every authored key keeps its own colors and alphas; mode and space stay as authored.</summary>
    private static Gradient Recolor(Gradient original, bool sea)
    {
        // Only color keys change. Alpha keys are passed through untouched.
        var recolored = new Gradient { mode = original.mode, colorSpace = original.colorSpace };
        var keys = original.colorKeys;
        for (var i = 0; i < keys.Length; i++)
        {
            keys[i].color = Recolor(keys[i].color, sea);
        }
        recolored.SetKeys(keys, original.alphaKeys);
        return recolored;
    }

    /// <summary>
    /// Everything Restore needs to undo one particle system. Lifetime, Speed and the force fields
    /// are meaningful only when their matching flags are set.
    /// </summary>
    private struct ParticleStyle
    {
        internal ParticleSystem Particle;
        internal ParticleSystem.MinMaxGradient Start, Lifetime, Speed;
        internal ParticleSystem.MinMaxCurve ForceX, ForceY, ForceZ;
        internal ParticleSystemSimulationSpace ForceSpace;
        internal bool HasLifetime, HasSpeed, HasDrift, HadForce, FlamesShown;
        internal ParticleSystemRenderer Flames;
        internal PortalLightning Lightning;
    }

    /// <summary>
    /// One tinted material slot of one renderer.
    /// </summary>
    private struct MaterialStyle
    {
        internal Renderer Renderer;
        internal int Slot;
        /// <summary>Null when the renderer had no per-renderer properties of its own.</summary>
        internal MaterialPropertyBlock Original;
    }
}
