/*
 * Stand-in for the Unity engine's rendering objects as plain data: materials with their colour
 * properties and keywords, renderers with shared materials and per-slot property blocks, particle
 * systems with their colour, force and shape modules, lights, line renderers, gradients, curves
 * and sprites. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// IDs are handed out from 1 in the order names are first asked for, so a name's ID depends
        /// on call order. Unity's IDs are not sequential, though they too stay fixed for a name
        /// during one run.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids.Add(name, id = Ids.Count + 1);
            return id;
        }
    }

    public sealed class Sprite : Object { }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public string[] shaderKeywords = Array.Empty<string>();

        public Material(string name, params string[] colorProperties)
        {
            this.name = name;
            foreach (string property in colorProperties) colors[Shader.PropertyToID(property)] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            foreach (KeyValuePair<int, Color> pair in source.colors) colors[pair.Key] = pair.Value;
        }

        public Color color { get => GetColor(Shader.PropertyToID("_Color")); set => SetColor(Shader.PropertyToID("_Color"), value); }
        public bool HasColor(int id) => colors.ContainsKey(id);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color value) ? value : default;
        public void SetColor(int id, Color value) => colors[id] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public bool isEmpty => colors.Count == 0;
        public bool HasColor(int id) => colors.ContainsKey(id);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color value) ? value : default;
        public void SetColor(int id, Color value) => colors[id] = value;
        public void Clear() => colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            colors.Clear();
            if (source is null) return;
            foreach (KeyValuePair<int, Color> pair in source.colors) colors[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool isEnabled = true;
        [SerializeField] private Material[] materials = Array.Empty<Material>();
        private MaterialPropertyBlock wholeBlock;
        private readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Material sharedMaterial { get => materials.Length == 0 ? null : materials[0]; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(wholeBlock);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(slotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block) ? block : null);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => wholeBlock = Copy(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties is null) slotBlocks.Remove(materialIndex);
            else slotBlocks[materialIndex] = Copy(properties);
        }

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            if (source is null) return null;
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(source);
            return copy;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public AnimationCurve widthCurve;
        public int numCapVertices;
        public LineAlignment alignment;
        public Color startColor = Color.white, endColor = Color.white;
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPositions(Vector3[] values) => Array.Copy(values, positions, Math.Min(values.Length, positions.Length));
        public Vector3 GetPosition(int index) => positions[index];
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// The field holds the caller's array itself, so changing one of its elements changes the
        /// curve; Unity's keys getter and setter copy the array.
        /// </summary>
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public enum GradientMode { Blend, Fixed }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public ColorSpace colorSpace = ColorSpace.Gamma;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystem : Component
    {
        public MinMaxGradient startColor = new MinMaxGradient(Color.white);
        public bool lifetimeEnabled, speedEnabled, forceEnabled;
        public MinMaxGradient lifetimeColor = new MinMaxGradient(Color.white), speedColor = new MinMaxGradient(Color.white);
        public ParticleSystemSimulationSpace forceSpace;
        public MinMaxCurve forceX, forceY, forceZ;
        public Vector3 shapePosition;
        public float shapeRadius = 1f;
        /// <summary>
        /// A writable field that nothing fills, since nothing emits here: it changes only when code
        /// sets it or Clear zeroes it. Unity's particleCount is read-only and counts live
        /// particles.
        /// </summary>
        public int particleCount;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public void Clear(bool withChildren = true)
        {
            particleCount = 0;
            if (!withChildren) return;
            foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true)) child.particleCount = 0;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.lifetimeEnabled; set => system.lifetimeEnabled = value; }
            public MinMaxGradient color { get => system.lifetimeColor; set => system.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.speedEnabled; set => system.speedEnabled = value; }
            public MinMaxGradient color { get => system.speedColor; set => system.speedColor = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ForceOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.forceEnabled; set => system.forceEnabled = value; }
            public ParticleSystemSimulationSpace space { get => system.forceSpace; set => system.forceSpace = value; }
            public MinMaxCurve x { get => system.forceX; set => system.forceX = value; }
            public MinMaxCurve y { get => system.forceY; set => system.forceY = value; }
            public MinMaxCurve z { get => system.forceZ; set => system.forceZ = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public Vector3 position { get => system.shapePosition; set => system.shapePosition = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
