// Stand-in for UnityEngine (Unity engine): the particle system. No particles are simulated or drawn; the play
// state and the module settings are kept, and the module structs write through to their system as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal bool emissionEnabled = true, subEmittersEnabled = true;
        internal readonly List<Burst> bursts = new List<Burst>();
        internal readonly List<ParticleSystem> subSystems = new List<ParticleSystem>();

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in Targets(withChildren)) p.isPlaying = true; }
        /// <summary>
        /// stopBehavior is ignored, and nothing is cleared either way, whereas Unity's
        /// StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var p in Targets(withChildren)) p.isPlaying = false; }
        /// <summary>
        /// Clear and Emit do nothing, since no particles exist to remove or spawn; in Unity they
        /// remove the live particles and emit count new ones.
        /// </summary>
        public void Clear(bool withChildren = true) { }
        public void Emit(int count) { }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            // A system without bursts answers an empty one rather than failing.
            public Burst GetBurst(int index) => index >= 0 && index < ps.bursts.Count ? ps.bursts[index] : default;
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.subEmittersEnabled; set => ps.subEmittersEnabled = value; }
            public int subEmittersCount => ps.subSystems.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => ps.subSystems[index];
        }

        public struct Burst
        {
            public short maxCount;
        }

        public struct MinMaxGradient
        {
            Color max;
            public MinMaxGradient(Color color) { max = color; }
            // Two-colour mode: the game reads back only the upper colour.
            public MinMaxGradient(Color min, Color max) { this.max = max; }
            public Color color { get => max; set => max = value; }
            public Color colorMax { get => max; set => max = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }
}
