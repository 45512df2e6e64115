// Part of the stand-in for the Unity engine: renderers, particles, gradients and curves. They hold values and draw nothing.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }

    public class TrailRenderer : Renderer
    {
        public int numCapVertices { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        /// <summary>
        /// Clear does nothing here; Unity's TrailRenderer.Clear removes the trail's points.
        /// </summary>
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    /// <summary>Holds its settings; Emit counts the particles asked for (nothing moves or draws).</summary>
    public class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public Module emission { get; } = new Module { enabled = true };
        public Module shape { get; } = new Module { enabled = true };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        internal override void Attached() => gameObject.AddComponent<ParticleSystemRenderer>();

        public void Play() => isPlaying = true;

        /// <summary>
        /// withChildren is ignored here, so child systems keep playing, while Unity stops them too;
        /// with StopEmitting the count stays as it was, whereas in Unity live particles keep aging
        /// out.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        /// <summary>
        /// The emit parameters are ignored and no particle expires, so particleCount grows with
        /// each call up to main.maxParticles (990 plus 20 gives 1000); in Unity each particle dies
        /// after its lifetime and the count falls again.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => particleCount = Math.Min(particleCount + count, main.maxParticles);

        public class Module
        {
            public bool enabled { get; set; }
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve gravityModifier { get; set; }
        }

        public class LimitVelocityOverLifetimeModule : Module
        {
            public float dampen { get; set; }
            public MinMaxCurve limit { get; set; }
        }

        public class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color { get; set; }
        }

        public class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size { get; set; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }
    }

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

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; private set; } = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit does nothing here; Unity draws source into dest through the given pass of the
        /// material.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
    }
}
