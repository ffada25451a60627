// Stand-in for the Unity engine: ParticleSystem with its modules (structs that write through to the system),
// MinMaxCurve, MinMaxGradient and ParticleSystemRenderer, all held as data.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow, Sprites }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public partial struct Burst
        {
            public float time, probability;
            public MinMaxCurve count;
        }

        [Serializable]
        internal partial class MainData
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal partial class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = Array.Empty<Burst>();
        }

        [Serializable]
        internal partial class ShapeData
        {
            public bool enabled = true, useMeshColors = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemMeshShapeType meshShapeType;
            public float radius = 1f, radiusThickness = 1f, length = 5f, randomDirectionAmount;
            public Vector3 position, rotation, scale = Vector3.one;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
        }

        [Serializable]
        internal partial class VelocityData
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;
            public ParticleSystemSimulationSpace space;
        }

        [Serializable]
        internal partial class ColorData { public bool enabled; public MinMaxGradient color = new Gradient(); }

        [Serializable]
        internal partial class SizeData { public bool enabled; public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f; }

        [Serializable]
        internal partial class RotationData { public bool enabled; public MinMaxCurve x = 0f, y = 0f, z = 0.7853982f; }

        [Serializable]
        internal partial class NoiseData { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f; }

        [Serializable]
        internal partial class TrailData
        {
            public bool enabled, dieWithParticles = true;
            public float ratio = 1f, minVertexDistance = 0.2f;
            public MinMaxCurve lifetime = 1f;
            public MinMaxGradient colorOverLifetime = Color.white;
        }

        [Serializable]
        internal partial class SheetData { public bool enabled; public ParticleSystemAnimationType animation; public int numTilesX = 1, numTilesY = 1; }

        MainData m_Main = new();
        EmissionData m_Emission = new();
        ShapeData m_Shape = new();
        VelocityData m_Velocity = new();
        ColorData m_Color = new();
        SizeData m_Size = new();
        RotationData m_Rotation = new();
        NoiseData m_Noise = new();
        TrailData m_Trails = new();
        SheetData m_Sheet = new();
        [NonSerialized] int _state;
        [NonSerialized] double _playStart;
        [NonSerialized] int _emitted;

        public MainModule main => new MainModule { d = m_Main };
        public EmissionModule emission => new EmissionModule { d = m_Emission };
        public ShapeModule shape => new ShapeModule { d = m_Shape };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = m_Velocity };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = m_Color };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = m_Size };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = m_Rotation };
        public NoiseModule noise => new NoiseModule { d = m_Noise };
        public TrailModule trails => new TrailModule { d = m_Trails };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { d = m_Sheet };

        // Playing: after Play, or (never played nor stopped) when it plays on awake and its object is active.
        public bool isPlaying => _state == 1 || (_state == 0 && m_Main.playOnAwake && gameObject.activeInHierarchy);
        /// <summary>
        /// Unlike Unity, where time is the playback position and wraps within duration while
        /// looping, this is the clock time since Play. It is never wrapped, and it is 0 whenever
        /// the system is not playing.
        /// </summary>
        public float time => isPlaying ? (float)(EngineHost.s_time - _playStart) : 0f;
        // Particles alive: those emitted by rate over the lifetime window, plus explicit emits, capped.
        public int particleCount
        {
            get
            {
                if (!isPlaying) return 0;
                // Unity counts live simulated particles. Nothing is simulated here: bursts,
                // duration, loop, shape and random spread are ignored, and each curve is read at
                // time 0 with a midpoint lerp. With the defaults (lifetime 5, rate 10) and 2
                // seconds since Play, t is 2 and n is 20, well under the cap of 1000.
                float life = m_Main.startLifetime.Evaluate(0f, 0.5f), t = Mathf.Min(time, life);
                int n = m_Emission.enabled ? (int)(m_Emission.rateOverTime.Evaluate(0f, 0.5f) * t) : 0;
                return Math.Min(m_Main.maxParticles, n + _emitted);
            }
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (_state != 1) _playStart = EngineHost.s_time;
            _state = 1;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) ps.Play(false);
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            // This ends playing, so particleCount drops to 0 at once. Unity's default Stop
            // behaviour only stops emitting and lets live particles run out.
            _state = 3; _emitted = 0;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) ps.Stop(false);
        }
        /// <summary>
        /// withChildren is ignored and only explicit emits are dropped, so a playing system still
        /// reports its rate-based count. Unity's Clear removes every live particle from this system
        /// and, by default, from its children.
        /// </summary>
        public void Clear(bool withChildren = true) => _emitted = 0;

        public partial struct MainModule
        {
            internal MainData d;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public float startLifetimeMultiplier { get => d.startLifetime.curveMultiplier; set => d.startLifetime.curveMultiplier = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public float startSpeedMultiplier { get => d.startSpeed.curveMultiplier; set => d.startSpeed.curveMultiplier = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public float startSizeMultiplier { get => d.startSize.curveMultiplier; set => d.startSize.curveMultiplier = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }

        public partial struct EmissionModule
        {
            internal EmissionData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => d.rateOverTime.curveMultiplier; set => d.rateOverTime.curveMultiplier = value; }
            public int burstCount { get => d.bursts.Length; set => Array.Resize(ref d.bursts, value); }
            public Burst GetBurst(int index) => d.bursts[index];
            public void SetBurst(int index, Burst burst) => d.bursts[index] = burst;
        }

        public partial struct ShapeModule
        {
            internal ShapeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => d.meshShapeType; set => d.meshShapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float length { get => d.length; set => d.length = value; }
            public float randomDirectionAmount { get => d.randomDirectionAmount; set => d.randomDirectionAmount = value; }
            public bool useMeshColors { get => d.useMeshColors; set => d.useMeshColors = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
            public Mesh mesh { get => d.mesh; set => d.mesh = value; }
            public MeshRenderer meshRenderer { get => d.meshRenderer; set => d.meshRenderer = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            internal VelocityData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public float zMultiplier { get => d.z.curveMultiplier; set => d.z.curveMultiplier = value; }
            public MinMaxCurve orbitalX { get => d.orbitalX; set => d.orbitalX = value; }
            public MinMaxCurve orbitalY { get => d.orbitalY; set => d.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => d.orbitalZ; set => d.orbitalZ = value; }
            public MinMaxCurve radial { get => d.radial; set => d.radial = value; }
            public float radialMultiplier { get => d.radial.curveMultiplier; set => d.radial.curveMultiplier = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal ColorData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            internal SizeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            internal RotationData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public partial struct NoiseModule
        {
            internal NoiseData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
        }

        public partial struct TrailModule
        {
            internal TrailData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public float ratio { get => d.ratio; set => d.ratio = value; }
            public MinMaxCurve lifetime { get => d.lifetime; set => d.lifetime = value; }
            public float minVertexDistance { get => d.minVertexDistance; set => d.minVertexDistance = value; }
            public bool dieWithParticles { get => d.dieWithParticles; set => d.dieWithParticles = value; }
            public MinMaxGradient colorOverLifetime { get => d.colorOverLifetime; set => d.colorOverLifetime = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            internal SheetData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemAnimationType animation { get => d.animation; set => d.animation = value; }
            public int numTilesX { get => d.numTilesX; set => d.numTilesX = value; }
            public int numTilesY { get => d.numTilesY; set => d.numTilesY = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public Material trailMaterial;
        public Mesh mesh;
        public float velocityScale, lengthScale = 2f, cameraVelocityScale, sortingFudge, minParticleSize, maxParticleSize = 0.5f;
        public Vector3 pivot;
        internal override Bounds LocalBoundsCore()
        {
            if (_localBounds.HasValue) return _localBounds.Value;
            var ps = GetComponent<ParticleSystem>();
            if (ps == null) return new Bounds(Vector3.zero, Vector3.zero);
            var m = ps.main;
            // Unity takes these bounds from the live particles. This stub estimates them from
            // start values at time 0, whether the system plays or not. With the defaults, speed 5
            // times lifetime 5, plus size 1, plus radius 1 gives a reach of 27: a cube 54 wide,
            // centred on the shape position.
            float reach = m.startSpeed.Evaluate(0f) * m.startLifetime.Evaluate(0f) + m.startSize.Evaluate(0f) + ps.shape.radius;
            return new Bounds(ps.shape.position, Vector3.one * 2f * reach);
        }
    }
}
