// Stand-in for the Unity engine's particle system (ParticleSystem, its modules, MinMaxCurve/MinMaxGradient, Burst,
// ParticleSystemRenderer and the ParticleSystem* enums), written for this project from the plug-in's calls.
// Modules hold their values only; no particle is simulated. Play/Stop/Clear/isPlaying work as flags.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }

    public sealed class ParticleSystem : Component
    {
        // Module state lives in private classes owned by the system; the module structs write through to them.
        private sealed class MainState
        {
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
            public MinMaxCurve lifetime = 5f, speed = 5f, size = 1f, delay = 0f, rotation = 0f, gravity = 0f;
            public MinMaxGradient color = Color.white;
        }
        private sealed class EmissionState { public bool enabled = true; public MinMaxCurve rate = 10f, rateDistance = 0f; public Burst[] bursts = new Burst[0]; }
        private sealed class ShapeState
        {
            public bool enabled = true;
            public ParticleSystemShapeType type = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f;
            public Vector3 position, rotation, scale = Vector3.one;
        }
        private sealed class ColorState { public bool enabled; public MinMaxGradient color = Color.white; }
        private sealed class SizeState { public bool enabled; public MinMaxCurve size = 1f; public bool separateAxes; }
        private sealed class NoiseState
        {
            public bool enabled, damping = true;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
            public int octaveCount = 1;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }
        private sealed class TrailState { public bool enabled; public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white; public MinMaxCurve lifetime = 1f; }

        private MainState _main = new MainState();
        private EmissionState _emission = new EmissionState();
        private ShapeState _shape = new ShapeState();
        private ColorState _colorOverLifetime = new ColorState();
        private ColorState _colorBySpeed = new ColorState();
        private SizeState _sizeOverLifetime = new SizeState();
        private NoiseState _noise = new NoiseState();
        private TrailState _trails = new TrailState();
        private bool _playing, _paused;
        private float _playStart;

        // Unity adds the required ParticleSystemRenderer together with the system.
        internal override void OnAddedByEngine()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_colorOverLifetime);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(_colorBySpeed);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);

        /// A non-looping system stops playing once its duration and the longest start lifetime have passed.
        public bool isPlaying => _playing && !_paused && (_main.loop || Time.time < _playStart + _main.duration + _main.lifetime.MaxValue);
        /// <summary>
        /// Elapsed time is plain Time.time here and is not scaled by simulationSpeed, whereas Unity
        /// advances a system's own time at that speed.
        /// </summary>
        public bool isEmitting => _playing && !_paused && (_main.loop || Time.time < _playStart + _main.duration);
        public bool isStopped => !_playing;
        public bool isPaused => _paused;
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => Each(withChildren).Any(p => p.isPlaying);

        private ParticleSystem[] Each(bool withChildren)
            => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Each(withChildren))
            {
                if (p._paused) { p._paused = false; continue; }
                if (!p.isPlaying) p._playStart = Time.time;
                p._playing = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored in this stub, so both behaviors only drop the playing and paused
        /// flags. In Unity, StopEmittingAndClear also removes the live particles, while
        /// StopEmitting lets them finish their lifetimes.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Each(withChildren)) { p._playing = false; p._paused = false; }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem p in Each(withChildren)) if (p._playing) p._paused = true; }
        public void Clear() => Clear(true);
        /// <summary>
        /// Clear does nothing in this stub, since no particles exist. In Unity it removes every
        /// live particle from the system, and from its child systems when withChildren is true.
        /// </summary>
        public void Clear(bool withChildren) { }

        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _min, _max, _multiplier;
            private AnimationCurve _curveMin, _curveMax;

            public MinMaxCurve(float constant) { _mode = ParticleSystemCurveMode.Constant; _min = _max = constant; _multiplier = 1f; _curveMin = _curveMax = null; }
            public MinMaxCurve(float min, float max) { _mode = ParticleSystemCurveMode.TwoConstants; _min = min; _max = max; _multiplier = 1f; _curveMin = _curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { _mode = ParticleSystemCurveMode.Curve; _min = _max = 0f; _multiplier = multiplier; _curveMin = null; _curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { _mode = ParticleSystemCurveMode.TwoCurves; _min = _max = 0f; _multiplier = multiplier; _curveMin = min; _curveMax = max; }

            public ParticleSystemCurveMode mode { get => _mode; set => _mode = value; }
            public float constant { get => _max; set => _max = value; }
            public float constantMin { get => _min; set => _min = value; }
            public float constantMax { get => _max; set => _max = value; }
            public float curveMultiplier { get => _multiplier; set => _multiplier = value; }
            public AnimationCurve curve { get => _curveMax; set => _curveMax = value; }
            public AnimationCurve curveMin { get => _curveMin; set => _curveMin = value; }
            public AnimationCurve curveMax { get => _curveMax; set => _curveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemCurveMode.Constant: return _max;
                    case ParticleSystemCurveMode.TwoConstants: return _min + (_max - _min) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return _multiplier * (_curveMax?.Evaluate(time) ?? 0f);
                    default:
                        float a = _curveMin?.Evaluate(time) ?? 0f, b = _curveMax?.Evaluate(time) ?? 0f;
                        return _multiplier * (a + (b - a) * lerpFactor);
                }
            }

            internal float MaxValue
            {
                get
                {
                    switch (_mode)
                    {
                        case ParticleSystemCurveMode.Constant: return _max;
                        case ParticleSystemCurveMode.TwoConstants: return Math.Max(_min, _max);
                        default:
                            float m = 0f;
                            foreach (AnimationCurve c in new[] { _curveMin, _curveMax })
                                if (c != null) foreach (Keyframe k in c.keys) m = Math.Max(m, k.value);
                            return m * _multiplier;
                    }
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private ParticleSystemGradientMode _mode;
            private Color _colorMin, _colorMax;
            private Gradient _gradientMin, _gradientMax;

            public MinMaxGradient(Color color) { _mode = ParticleSystemGradientMode.Color; _colorMin = _colorMax = color; _gradientMin = _gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { _mode = ParticleSystemGradientMode.TwoColors; _colorMin = min; _colorMax = max; _gradientMin = _gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { _mode = ParticleSystemGradientMode.Gradient; _colorMin = _colorMax = default; _gradientMin = null; _gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) { _mode = ParticleSystemGradientMode.TwoGradients; _colorMin = _colorMax = default; _gradientMin = min; _gradientMax = max; }

            public ParticleSystemGradientMode mode { get => _mode; set => _mode = value; }
            public Color color { get => _colorMax; set => _colorMax = value; }
            public Color colorMin { get => _colorMin; set => _colorMin = value; }
            public Color colorMax { get => _colorMax; set => _colorMax = value; }
            public Gradient gradient { get => _gradientMax; set => _gradientMax = value; }
            public Gradient gradientMin { get => _gradientMin; set => _gradientMin = value; }
            public Gradient gradientMax { get => _gradientMax; set => _gradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemGradientMode.Color: return _colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(_colorMin, _colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(_gradientMin?.Evaluate(time) ?? Color.white, _gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return _gradientMax?.Evaluate(time) ?? Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public Burst(float time, short count) : this(time, (MinMaxCurve)count, 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount), 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f;
            }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set => count = new MinMaxCurve(value, count.constantMax); }
            public short maxCount { get => (short)count.constantMax; set => count = new MinMaxCurve(count.constantMin, value); }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            private MainState S => _ps._main;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.space; set => S.space = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scaling; set => S.scaling = value; }
            public float simulationSpeed { get => S.simulationSpeed; set => S.simulationSpeed = value; }
            public MinMaxCurve startLifetime { get => S.lifetime; set => S.lifetime = value; }
            public MinMaxCurve startSpeed { get => S.speed; set => S.speed = value; }
            public MinMaxCurve startSize { get => S.size; set => S.size = value; }
            public MinMaxCurve startDelay { get => S.delay; set => S.delay = value; }
            public MinMaxCurve startRotation { get => S.rotation; set => S.rotation = value; }
            public MinMaxGradient startColor { get => S.color; set => S.color = value; }
            public MinMaxCurve gravityModifier { get => S.gravity; set => S.gravity = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            private EmissionState S => _ps._emission;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve rateOverTime { get => S.rate; set => S.rate = value; }
            public MinMaxCurve rateOverDistance { get => S.rateDistance; set => S.rateDistance = value; }
            public int burstCount { get => S.bursts.Length; set => Array.Resize(ref S.bursts, Math.Max(0, value)); }
            public void SetBursts(Burst[] bursts) => S.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) => S.bursts = bursts == null ? new Burst[0] : bursts.Take(size).ToArray();
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, S.bursts.Length); Array.Copy(S.bursts, bursts, n); return n; }
            public Burst GetBurst(int index) => S.bursts[index];
            public void SetBurst(int index, Burst burst) => S.bursts[index] = burst;
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            private ShapeState S => _ps._shape;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public ParticleSystemShapeType shapeType { get => S.type; set => S.type = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public float arc { get => S.arc; set => S.arc = value; }
            public Vector3 position { get => S.position; set => S.position = value; }
            public Vector3 rotation { get => S.rotation; set => S.rotation = value; }
            public Vector3 scale { get => S.scale; set => S.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly object _state;
            internal ColorOverLifetimeModule(object state) { _state = state; }
            private ColorState S => (ColorState)_state;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxGradient color { get => S.color; set => S.color = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly object _state;
            internal ColorBySpeedModule(object state) { _state = state; }
            private ColorState S => (ColorState)_state;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxGradient color { get => S.color; set => S.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private SizeState S => _ps._sizeOverLifetime;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve size { get => S.size; set => S.size = value; }
            public float sizeMultiplier { get => S.size.curveMultiplier; set { MinMaxCurve c = S.size; c.curveMultiplier = value; S.size = c; } }
            public bool separateAxes { get => S.separateAxes; set => S.separateAxes = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            private NoiseState S => _ps._noise;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve strength { get => S.strength; set => S.strength = value; }
            public float frequency { get => S.frequency; set => S.frequency = value; }
            public MinMaxCurve scrollSpeed { get => S.scrollSpeed; set => S.scrollSpeed = value; }
            public bool damping { get => S.damping; set => S.damping = value; }
            public int octaveCount { get => S.octaveCount; set => S.octaveCount = value; }
            public ParticleSystemNoiseQuality quality { get => S.quality; set => S.quality = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) { _ps = ps; }
            private TrailState S => _ps._trails;
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxGradient colorOverLifetime { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => S.colorOverTrail; set => S.colorOverTrail = value; }
            public MinMaxCurve lifetime { get => S.lifetime; set => S.lifetime = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }
}
