// Stand-in of Unity's particle system: the modules store what is set; while playing with emission
// on, a system emits at its world position every frame, and its particles stay where they were
// emitted, age and die. Nothing is drawn. Not Unity.
using System.Collections.Generic;

namespace UnityEngine {
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Shape }
    public enum ParticleSystemCullingMode { AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard }

    public struct Keyframe {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public sealed class AnimationCurve {
        public readonly Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }
    public struct GradientColorKey {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public sealed class Gradient {
        public GradientColorKey[] colorKeys; public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public sealed class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; }

    public sealed class ParticleSystem : Component {
        public struct MinMaxCurve {
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier) { this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Draw() => constantMin + (constantMax - constantMin) * (float)random.NextDouble();
        }
        public struct MinMaxGradient {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }
        public struct Particle {
            public Vector3 position, velocity;
            public float startSize, startLifetime, remainingLifetime, rotation;
            public Color startColor;
            public uint randomSeed;
            /// <summary>
            /// Ignores sizeOverLifetime, unlike Unity, which scales the size by that module when it
            /// is enabled.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }
        public sealed class MainModule {
            public bool loop, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public ParticleSystemCullingMode cullingMode;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startRotation;
            public float startSpeed;
            public Color startColor = Color.white;
            public int maxParticles = 1000;
        }
        public sealed class EmissionModule { public bool enabled = true; public float rateOverTime = 10f; }
        public sealed class ShapeModule { public bool enabled = true; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }

        static readonly System.Random random = new System.Random();
        readonly List<Particle> live = new List<Particle>();
        bool playing;
        float owed;
        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();

        /// <summary>
        /// playOnAwake is never read, so a system only starts on Play, unlike Unity, which starts
        /// it on awake.
        /// </summary>
        public void Play() => playing = true;
        /// <summary>
        /// withChildren is ignored, so child systems keep playing, unlike Unity when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { playing = false; live.Clear(); owed = 0; }
        public int GetParticles(Particle[] particles) {
            int n = System.Math.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size) {
            live.Clear();
            for (int i = 0; i < size; i++) live.Add(particles[i]);
        }

        /// <summary>The engine's particle step: ages and drops particles, then emits.</summary>
        internal void Step(float deltaTime) {
            for (int i = live.Count - 1; i >= 0; i--) {
                var p = live[i]; p.remainingLifetime -= deltaTime;
                if (p.remainingLifetime <= 0) live.RemoveAt(i); else live[i] = p;
            }
            // main.loop is never read, so emission never ends, unlike Unity, which stops a
            // non-looping system after its duration.
            if (!playing || !emission.enabled) return;
            for (owed += emission.rateOverTime * deltaTime; owed >= 1; owed--) {
                if (live.Count >= main.maxParticles) continue;
                float lifetime = main.startLifetime.Draw();
                live.Add(new Particle { position = transform.position, startSize = main.startSize.Draw(), startLifetime = lifetime, remainingLifetime = lifetime, startColor = main.startColor });
            }
        }
    }
}
