// Stand-in for UnityEngine.ParticleSystem: modules hold their settings; Play/Stop/Pause keep the state; emitted
// particles are counted until their lifetime (on game time) runs out. Nothing moves or is drawn, and the emission
// rate does not spawn particles by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        readonly List<double> deaths = new List<double>();
        bool playing, paused, emitting;
        double playedAt;

        /// <summary>
        /// Game time drives every clock here, so particle lifetimes and the system time keep
        /// running while the system is paused, unlike Unity, where a paused system holds its
        /// particles and its time still.
        /// </summary>
        static double Now => Time.time;

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default: return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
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

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default: return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            bool hasLifetime, hasSize, hasColor;
            float lifetime, size; Color32 colour;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get => lifetime; set { lifetime = value; hasLifetime = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get => colour; set { colour = value; hasColor = true; } }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
            internal bool HasLifetime => hasLifetime;
        }

        // Module settings live on the system as plain values (so Instantiate copies them); each module is a view
        // onto them, as in the engine.
        internal struct MainValues
        {
            public float _duration;
            public bool _loop;
            public bool _prewarm;
            public bool _playOnAwake;
            public MinMaxCurve _startDelay;
            public MinMaxCurve _startLifetime;
            public MinMaxCurve _startSpeed;
            public MinMaxCurve _startSize;
            public MinMaxCurve _startRotation;
            public MinMaxGradient _startColor;
            public MinMaxCurve _gravityModifier;
            public float _simulationSpeed;
            public ParticleSystemSimulationSpace _simulationSpace;
            public ParticleSystemScalingMode _scalingMode;
            public int _maxParticles;
        }
        internal MainValues MainData = new MainValues { _duration = 5f, _loop = true, _playOnAwake = true, _startDelay = 0f, _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startRotation = 0f, _startColor = Color.white, _gravityModifier = 0f, _simulationSpeed = 1f, _scalingMode = ParticleSystemScalingMode.Local, _maxParticles = 1000 };
        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.MainData._duration; set => ps.MainData._duration = value; }
            public bool loop { get => ps.MainData._loop; set => ps.MainData._loop = value; }
            public bool prewarm { get => ps.MainData._prewarm; set => ps.MainData._prewarm = value; }
            public bool playOnAwake { get => ps.MainData._playOnAwake; set => ps.MainData._playOnAwake = value; }
            public MinMaxCurve startDelay { get => ps.MainData._startDelay; set => ps.MainData._startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.MainData._startLifetime; set => ps.MainData._startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.MainData._startSpeed; set => ps.MainData._startSpeed = value; }
            public MinMaxCurve startSize { get => ps.MainData._startSize; set => ps.MainData._startSize = value; }
            public MinMaxCurve startRotation { get => ps.MainData._startRotation; set => ps.MainData._startRotation = value; }
            public MinMaxGradient startColor { get => ps.MainData._startColor; set => ps.MainData._startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.MainData._gravityModifier; set => ps.MainData._gravityModifier = value; }
            public float simulationSpeed { get => ps.MainData._simulationSpeed; set => ps.MainData._simulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.MainData._simulationSpace; set => ps.MainData._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.MainData._scalingMode; set => ps.MainData._scalingMode = value; }
            public int maxParticles { get => ps.MainData._maxParticles; set => ps.MainData._maxParticles = value; }
        }

        internal struct EmissionValues
        {
            public bool _enabled;
            public MinMaxCurve _rateOverTime;
            public MinMaxCurve _rateOverDistance;
        }
        internal EmissionValues EmissionData = new EmissionValues { _enabled = true, _rateOverTime = 10f, _rateOverDistance = 0f };
        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.EmissionData._enabled; set => ps.EmissionData._enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.EmissionData._rateOverTime; set => ps.EmissionData._rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.EmissionData._rateOverDistance; set => ps.EmissionData._rateOverDistance = value; }
        }

        internal struct ShapeValues
        {
            public bool _enabled;
            public ParticleSystemShapeType _shapeType;
            public float _angle;
            public float _radius;
            public float _radiusThickness;
            public float _arc;
            public Vector3 _position;
            public Vector3 _rotation;
            public Vector3 _scale;
        }
        internal ShapeValues ShapeData = new ShapeValues { _enabled = true, _shapeType = ParticleSystemShapeType.Cone, _angle = 25f, _radius = 1f, _radiusThickness = 1f, _arc = 360f, _scale = Vector3.one };
        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.ShapeData._enabled; set => ps.ShapeData._enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.ShapeData._shapeType; set => ps.ShapeData._shapeType = value; }
            public float angle { get => ps.ShapeData._angle; set => ps.ShapeData._angle = value; }
            public float radius { get => ps.ShapeData._radius; set => ps.ShapeData._radius = value; }
            public float radiusThickness { get => ps.ShapeData._radiusThickness; set => ps.ShapeData._radiusThickness = value; }
            public float arc { get => ps.ShapeData._arc; set => ps.ShapeData._arc = value; }
            public Vector3 position { get => ps.ShapeData._position; set => ps.ShapeData._position = value; }
            public Vector3 rotation { get => ps.ShapeData._rotation; set => ps.ShapeData._rotation = value; }
            public Vector3 scale { get => ps.ShapeData._scale; set => ps.ShapeData._scale = value; }
        }

        internal struct SizeOverLifetimeValues
        {
            public bool _enabled;
            public MinMaxCurve _size;
        }
        internal SizeOverLifetimeValues SizeOverLifetimeData = new SizeOverLifetimeValues { _size = 1f };
        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.SizeOverLifetimeData._enabled; set => ps.SizeOverLifetimeData._enabled = value; }
            public MinMaxCurve size { get => ps.SizeOverLifetimeData._size; set => ps.SizeOverLifetimeData._size = value; }
        }

        internal struct ColorOverLifetimeValues
        {
            public bool _enabled;
            public MinMaxGradient _color;
        }
        internal ColorOverLifetimeValues ColorOverLifetimeData = new ColorOverLifetimeValues { _color = Color.white };
        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.ColorOverLifetimeData._enabled; set => ps.ColorOverLifetimeData._enabled = value; }
            public MinMaxGradient color { get => ps.ColorOverLifetimeData._color; set => ps.ColorOverLifetimeData._color = value; }
        }

        internal struct RotationOverLifetimeValues
        {
            public bool _enabled;
            public MinMaxCurve _x;
            public MinMaxCurve _y;
            public MinMaxCurve _z;
        }
        internal RotationOverLifetimeValues RotationOverLifetimeData = new RotationOverLifetimeValues { _x = 0f, _y = 0f, _z = 0.7853982f };
        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.RotationOverLifetimeData._enabled; set => ps.RotationOverLifetimeData._enabled = value; }
            public MinMaxCurve x { get => ps.RotationOverLifetimeData._x; set => ps.RotationOverLifetimeData._x = value; }
            public MinMaxCurve y { get => ps.RotationOverLifetimeData._y; set => ps.RotationOverLifetimeData._y = value; }
            public MinMaxCurve z { get => ps.RotationOverLifetimeData._z; set => ps.RotationOverLifetimeData._z = value; }
        }

        internal struct NoiseValues
        {
            public bool _enabled;
            public MinMaxCurve _strength;
            public float _frequency;
            public MinMaxCurve _scrollSpeed;
            public int _octaveCount;
            public bool _damping;
            public ParticleSystemNoiseQuality _quality;
        }
        internal NoiseValues NoiseData = new NoiseValues { _strength = 1f, _frequency = 0.5f, _scrollSpeed = 0f, _octaveCount = 1, _damping = true, _quality = ParticleSystemNoiseQuality.High };
        public partial struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.NoiseData._enabled; set => ps.NoiseData._enabled = value; }
            public MinMaxCurve strength { get => ps.NoiseData._strength; set => ps.NoiseData._strength = value; }
            public float frequency { get => ps.NoiseData._frequency; set => ps.NoiseData._frequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.NoiseData._scrollSpeed; set => ps.NoiseData._scrollSpeed = value; }
            public int octaveCount { get => ps.NoiseData._octaveCount; set => ps.NoiseData._octaveCount = value; }
            public bool damping { get => ps.NoiseData._damping; set => ps.NoiseData._damping = value; }
            public ParticleSystemNoiseQuality quality { get => ps.NoiseData._quality; set => ps.NoiseData._quality = value; }
        }

        internal struct LimitVelocityOverLifetimeValues
        {
            public bool _enabled;
            public MinMaxCurve _limit;
            public MinMaxCurve _drag;
            public float _dampen;
            public bool _multiplyDragByParticleSize;
            public bool _multiplyDragByParticleVelocity;
        }
        internal LimitVelocityOverLifetimeValues LimitVelocityOverLifetimeData = new LimitVelocityOverLifetimeValues { _limit = 1f, _drag = 0f, _multiplyDragByParticleSize = true, _multiplyDragByParticleVelocity = true };
        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.LimitVelocityOverLifetimeData._enabled; set => ps.LimitVelocityOverLifetimeData._enabled = value; }
            public MinMaxCurve limit { get => ps.LimitVelocityOverLifetimeData._limit; set => ps.LimitVelocityOverLifetimeData._limit = value; }
            public MinMaxCurve drag { get => ps.LimitVelocityOverLifetimeData._drag; set => ps.LimitVelocityOverLifetimeData._drag = value; }
            public float dampen { get => ps.LimitVelocityOverLifetimeData._dampen; set => ps.LimitVelocityOverLifetimeData._dampen = value; }
            public bool multiplyDragByParticleSize { get => ps.LimitVelocityOverLifetimeData._multiplyDragByParticleSize; set => ps.LimitVelocityOverLifetimeData._multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => ps.LimitVelocityOverLifetimeData._multiplyDragByParticleVelocity; set => ps.LimitVelocityOverLifetimeData._multiplyDragByParticleVelocity = value; }
        }

        internal struct TextureSheetAnimationValues
        {
            public bool _enabled;
            public int _numTilesX;
            public int _numTilesY;
            public ParticleSystemAnimationType _animation;
            public MinMaxCurve _frameOverTime;
            public MinMaxCurve _startFrame;
            public int _cycleCount;
        }
        internal TextureSheetAnimationValues TextureSheetAnimationData = new TextureSheetAnimationValues { _numTilesX = 1, _numTilesY = 1, _frameOverTime = 0f, _startFrame = 0f, _cycleCount = 1 };
        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.TextureSheetAnimationData._enabled; set => ps.TextureSheetAnimationData._enabled = value; }
            public int numTilesX { get => ps.TextureSheetAnimationData._numTilesX; set => ps.TextureSheetAnimationData._numTilesX = value; }
            public int numTilesY { get => ps.TextureSheetAnimationData._numTilesY; set => ps.TextureSheetAnimationData._numTilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.TextureSheetAnimationData._animation; set => ps.TextureSheetAnimationData._animation = value; }
            public MinMaxCurve frameOverTime { get => ps.TextureSheetAnimationData._frameOverTime; set => ps.TextureSheetAnimationData._frameOverTime = value; }
            public MinMaxCurve startFrame { get => ps.TextureSheetAnimationData._startFrame; set => ps.TextureSheetAnimationData._startFrame = value; }
            public int cycleCount { get => ps.TextureSheetAnimationData._cycleCount; set => ps.TextureSheetAnimationData._cycleCount = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        // Drops the particles whose lifetime is over, and ends a system that does not loop after its duration.
        void Settle()
        {
            double now = Now;
            deaths.RemoveAll(d => d <= now);
            if (playing && !paused && emitting && !main.loop && now - playedAt >= main.duration) emitting = false;
            if (playing && !emitting && deaths.Count == 0) playing = false;
        }

        public bool isPlaying { get { Settle(); return playing && !paused; } }
        public bool isEmitting { get { Settle(); return playing && !paused && emitting; } }
        public bool isPaused => paused;
        public bool isStopped { get { Settle(); return !playing && !paused; } }
        public int particleCount { get { Settle(); return deaths.Count; } }
        /// <summary>
        /// Measured from playedAt on game time, so it includes any time spent paused: with duration
        /// 5, playing at 10, pausing at 12 and reading at 14 gives 4 here, where Unity would give
        /// 2. The setter only moves playedAt and simulates nothing.
        /// </summary>
        public float time { get { Settle(); return playing ? (float)((Now - playedAt) % Math.Max(1e-4, main.duration)) : 0f; } set => playedAt = Now - value; }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (!playing || !emitting) playedAt = Now;
            playing = true; paused = false; emitting = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            emitting = false; paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { deaths.Clear(); playing = false; }
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { if (playing) paused = true; if (withChildren) foreach (var c in Children()) c.Pause(false); }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { deaths.Clear(); if (withChildren) foreach (var c in Children()) c.Clear(false); }

        public bool IsAlive() => IsAlive(true);
        /// <summary>
        /// withChildren is ignored, so only this system's own state and particles count, unlike
        /// Unity, which also reports alive when any child system is alive.
        /// </summary>
        public bool IsAlive(bool withChildren) { Settle(); return playing || deaths.Count > 0; }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) Add(main.startLifetime.Evaluate(0f, UnityEngine.Random.value));
        }

        /// <summary>
        /// Only startLifetime is read from emitParams; position, velocity, size, colour, rotation
        /// and seed are dropped, since a particle here is just its expiry time, whereas Unity
        /// applies them to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                Add(emitParams.HasLifetime ? emitParams.startLifetime : main.startLifetime.Evaluate(0f, UnityEngine.Random.value));
        }

        // A new particle lives for its lifetime; the system holds no more than maxParticles.
        void Add(float lifetime)
        {
            Settle();
            if (deaths.Count >= main.maxParticles) return;
            deaths.Add(Now + Math.Max(0f, lifetime));
        }

        IEnumerable<ParticleSystem> Children()
        {
            foreach (var c in GetComponentsInChildren<ParticleSystem>(true)) if (c != this) yield return c;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }
}
