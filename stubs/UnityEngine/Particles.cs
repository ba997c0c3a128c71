// Stand-in for the engine's ParticleSystem (values only, no particles), written from this project's callers.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds particle settings as plain values on the component and never emits, moves or draws a
    /// particle, unlike Unity's ParticleSystem, which simulates them. Each module property returns
    /// a new struct that holds this component, and its setters write straight into the component's
    /// fields, so edits made through any module copy reach the same system. Play and Stop only
    /// change a playing flag on this system and, when asked, on its child systems.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, Donut = 17, Rectangle = 18 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>Particle settings kept as values; Play and Stop track the playing state.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) : this() { time = _time; count = _count; cycleCount = 1; probability = 1f; }
        }

        // ---- values (fields so Instantiate copies them) ----
        internal float m_duration = 5f;
        internal bool m_loop = true;
        internal int m_maxParticles = 1000;
        internal MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_startRotation = 0f, m_gravityModifier = 0f;
        internal MinMaxGradient m_startColor = Color.white;
        internal ParticleSystemSimulationSpace m_simulationSpace;
        internal MinMaxCurve m_rateOverTime = 10f;
        internal Burst[] m_bursts = new Burst[0];
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_radius = 1f;
        internal bool m_limitEnabled;
        internal MinMaxCurve m_limit = 1f;
        internal float m_dampen;
        internal bool m_solEnabled;
        internal MinMaxCurve m_solSize = 1f;
        internal bool m_rolEnabled;
        internal MinMaxCurve m_rolZ = 0f;
        internal bool m_colEnabled;
        internal MinMaxGradient m_colColor = Color.white;
        internal bool m_playing;
        internal float m_playStart;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play() => Play(true);
        /// <summary>
        /// Only sets the playing flag and stores Time.time as the start time, and no particles are
        /// emitted. Duration and loop never end playback here, whereas in Unity a system that does
        /// not loop stops by itself.
        /// </summary>
        public void Play(bool withChildren)
        {
            m_playing = true;
            m_playStart = Time.time;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false);
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // The stopBehavior value is only passed on to child systems. With no particles kept,
            // StopEmittingAndClear and StopEmitting do the same thing here, whereas in Unity the
            // first removes live particles at once and the second lets them finish.
            m_playing = false;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) c.Stop(false, stopBehavior);
        }

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
            public MinMaxCurve startRotation { get => m_ps.m_startRotation; set => m_ps.m_startRotation = value; }
            public MinMaxCurve gravityModifier { get => m_ps.m_gravityModifier; set => m_ps.m_gravityModifier = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => m_ps.m_bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
            public float radius { get => m_ps.m_radius; set => m_ps.m_radius = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_limitEnabled; set => m_ps.m_limitEnabled = value; }
            public MinMaxCurve limit { get => m_ps.m_limit; set => m_ps.m_limit = value; }
            public float dampen { get => m_ps.m_dampen; set => m_ps.m_dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_solEnabled; set => m_ps.m_solEnabled = value; }
            public MinMaxCurve size { get => m_ps.m_solSize; set => m_ps.m_solSize = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_rolEnabled; set => m_ps.m_rolEnabled = value; }
            public MinMaxCurve z { get => m_ps.m_rolZ; set => m_ps.m_rolZ = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_colEnabled; set => m_ps.m_colEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_colColor; set => m_ps.m_colColor = value; }
        }
    }
}
