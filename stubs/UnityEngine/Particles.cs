// Stand-in for the Unity engine's particle system and curves (UnityEngine): ParticleSystem with its
// modules as write-through views of the system's settings, live particles with their remaining lifetime,
// position and velocity, moved under gravity every frame and, with the collision module sending its
// messages, stopped by the world's colliders (collision events and OnParticleCollision; no drawing),
// ParticleSystemRenderer, AnimationCurve (Hermite keys) and Gradient.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Enums, keys and value types mirror Unity's particle API so that game code compiles and runs.
    /// ParticleSystem keeps its settings in fields, and its modules are views that read and write
    /// them. A static hook steps every active system once per frame before Update: it ages, moves
    /// and collides the live particles, then emits by rate and bursts while playing. Collisions are
    /// recorded for GetCollisionEvents and the OnParticleCollision message.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys = new Keyframe[0];

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>A copy of the keys, in time order.</summary>
        public Keyframe[] keys
        {
            get { return (Keyframe[])m_Keys.Clone(); }
            set { m_Keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, s, s), new Keyframe(timeEnd, valueEnd, s, s));
        }

        /// <summary>Cubic Hermite between neighbouring keys with their out and in tangents (an infinite tangent
        /// holds the value); held flat before the first key and after the last.</summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys => (GradientColorKey[])m_ColorKeys.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])m_AlphaKeys.Clone();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 velocity { get; internal set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // main
        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Loop = true, m_PlayOnAwake = true;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_Gravity = 0f;
        [SerializeField] private MinMaxGradient m_StartColor = Color.white;
        [SerializeField] private ParticleSystemSimulationSpace m_Space;
        [SerializeField] private int m_MaxParticles = 1000;
        // emission
        [SerializeField] private bool m_EmissionOn = true;
        [SerializeField] private MinMaxCurve m_Rate = 10f;
        [SerializeField] private Burst[] m_Bursts = new Burst[0];
        // shape
        [SerializeField] private bool m_ShapeOn = true;
        [SerializeField] private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private float m_Radius = 1f, m_Angle = 25f;
        // collision
        [SerializeField] private bool m_CollisionOn, m_SendMessages;
        [SerializeField] private ParticleSystemCollisionType m_CollisionType;
        [SerializeField] private ParticleSystemCollisionMode m_CollisionMode;
        [SerializeField] private ParticleSystemCollisionQuality m_Quality;
        [SerializeField] private MinMaxCurve m_LifetimeLoss = 0f, m_Bounce = 1f, m_Dampen = 0f;
        [SerializeField] private LayerMask m_CollidesWith = -1;
        // size and colour over lifetime
        [SerializeField] private bool m_SizeOn, m_ColorOn;
        [SerializeField] private MinMaxCurve m_Size = 1f;
        [SerializeField] private MinMaxGradient m_Color = Color.white;
        // playback: every live particle, and this frame's collisions
        private struct Live { public float Life; public Vector3 Position, Velocity; }
        [NonSerialized] private readonly List<Live> m_Particles = new List<Live>();
        [NonSerialized] private readonly List<KeyValuePair<GameObject, ParticleCollisionEvent>> m_Hits = new List<KeyValuePair<GameObject, ParticleCollisionEvent>>();
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private float m_Time, m_EmitDue;

        static ParticleSystem()
        {
            StandIn.Frame.BeforeUpdate += () =>
            {
                foreach (var p in LiveOf<ParticleSystem>().ToList())
                    if (p.gameObject.activeInHierarchy) p.Step(Time.deltaTime);
            };
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => m_Playing;
        public int particleCount => m_Particles.Count;

        /// <summary>A system set to play on awake starts when its object becomes active.</summary>
        internal override void OnActivated()
        {
            base.OnActivated();
            if (m_PlayOnAwake) Play(false);
        }

        private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true)
        {
            foreach (var p in Family(withChildren))
                if (!p.m_Playing) { p.m_Playing = true; p.m_Time = 0f; p.m_EmitDue = 0f; }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                p.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.m_Particles.Clear();
            }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Family(withChildren)) p.m_Particles.Clear(); }

        /// <summary>New particles start at the system's position and fly along its forward axis at the start speed.</summary>
        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(m_StartLifetime.Sample(), transform.position, transform.forward * m_StartSpeed.Sample()); }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                Spawn(emitParams.m_HasLifetime ? emitParams.startLifetime : m_StartLifetime.Sample(),
                    emitParams.m_HasPosition ? emitParams.position : transform.position,
                    emitParams.m_HasVelocity ? emitParams.velocity : transform.forward * m_StartSpeed.Sample());
        }
        private void Spawn(float lifetime, Vector3 position, Vector3 velocity)
        {
            if (m_Particles.Count < m_MaxParticles && lifetime > 0f) m_Particles.Add(new Live { Life = lifetime, Position = position, Velocity = velocity });
        }

        /// <summary>This frame's collisions of the particles with <paramref name="go"/>.</summary>
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            foreach (var hit in m_Hits) if (hit.Key == go) collisionEvents.Add(hit.Value);
            return collisionEvents.Count;
        }

        /// <summary>
        /// World collisions are worked out only for a system that reports them to its scripts: a raycast a
        /// particle a frame is costly among a crowd's colliders, and nothing else reads where a particle ends.
        /// </summary>
        private bool Collides => m_CollisionOn && m_SendMessages && m_CollisionType == ParticleSystemCollisionType.World;

        /// <summary>
        /// One frame: ages and moves the particles (a colliding particle stops at the first collider on its
        /// path, loses lifetime and bounces), tells the system's scripts what was hit, then emits by rate
        /// and bursts while playing.
        /// </summary>
        private void Step(float dt)
        {
            m_Hits.Clear();
            // Unlike Unity, which scales Physics.gravity, this uses a fixed 9.81 downward times
            // the modifier, and samples the modifier once per frame for all particles.
            Vector3 gravity = new Vector3(0f, -9.81f, 0f) * m_Gravity.Sample();
            // Unity collides particles whether or not collision messages are on, and can also
            // collide them with planes. Here particles collide only with world colliders, and only
            // when messages are sent.
            bool collides = Collides;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Live p = m_Particles[i];
                p.Life -= dt;
                Vector3 start = p.Position;
                p.Velocity += gravity * dt;
                p.Position += p.Velocity * dt;
                Vector3 path = p.Position - start;
                if (p.Life > 0f && collides && path.sqrMagnitude > 0f
                    && Physics.Raycast(start, path, out RaycastHit hit, path.magnitude, m_CollidesWith, QueryTriggerInteraction.Ignore))
                {
                    // OnParticleCollision goes only to the system's own object, with the hit
                    // object as argument. Unity also sends it to the hit collider's object.
                    m_Hits.Add(new KeyValuePair<GameObject, ParticleCollisionEvent>(hit.collider.gameObject,
                        new ParticleCollisionEvent { intersection = hit.point, normal = hit.normal, velocity = p.Velocity }));
                    p.Life *= 1f - Mathf.Clamp01(m_LifetimeLoss.Sample());
                    p.Position = hit.point;
                    p.Velocity = (p.Velocity - 2f * Vector3.Dot(p.Velocity, hit.normal) * hit.normal) * m_Bounce.Sample() * (1f - m_Dampen.Sample());
                }
                if (p.Life <= 0f) m_Particles.RemoveAt(i); else m_Particles[i] = p;
            }
            // Only a system that sends collision messages records hits (Collides).
            foreach (var go in m_Hits.Select(h => h.Key).Distinct().ToList()) Messages.SendTo(gameObject, "OnParticleCollision", go);
            if (!m_Playing) return;
            float from = m_Time;
            m_Time += dt;
            if (m_EmissionOn)
            {
                m_EmitDue += Mathf.Max(0f, m_Rate.Sample()) * dt;
                int due = (int)m_EmitDue;
                m_EmitDue -= due;
                Emit(due);
                Bursts(from, m_Time);
            }
            if (m_Time < m_Duration) return;
            if (!m_Loop) { m_Playing = false; return; }
            m_Time -= m_Duration;
            if (m_EmissionOn) Bursts(0f, m_Time);
        }
        private void Bursts(float from, float to)
        {
            foreach (var b in m_Bursts) if (b.time >= from && b.time < to) Emit(Random.Range(b.minCount, b.maxCount + 1));
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get { return constantMax; } set { constantMax = value; } }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>A value for a new particle: random between two constants, the curve at its start, or the constant.</summary>
            internal float Sample()
            {
                // In Curve mode this reads the curve at time 0 for each particle and for each
                // frame's rate, while Unity reads it at the system's current time within its
                // duration. TwoCurves mode falls through to the constant here.
                if (mode == ParticleSystemCurveMode.TwoConstants) return Random.Range(constantMin, constantMax);
                if (mode == ParticleSystemCurveMode.Curve && curve != null) return curve.Evaluate(0f) * curveMultiplier;
                return constantMax;
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short minCount, maxCount;
            public Burst(float time, short count) { this.time = time; minCount = count; maxCount = count; }
        }

        public struct EmitParams
        {
            private float m_Lifetime;
            private Vector3 m_Position, m_Velocity;
            internal bool m_HasLifetime, m_HasPosition, m_HasVelocity;
            public Vector3 position { get { return m_Position; } set { m_Position = value; m_HasPosition = true; } }
            public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_HasVelocity = true; } }
            public float startSize { get; set; }
            public float startLifetime { get { return m_Lifetime; } set { m_Lifetime = value; m_HasLifetime = true; } }
        }

        // The modules are views: every write lands on the system.
        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public float duration
            {
                get { return s.m_Duration; }
                set
                {
                    if (s.m_Playing) Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop and clear the system.");
                    else s.m_Duration = value;
                }
            }
            public bool loop { get { return s.m_Loop; } set { s.m_Loop = value; } }
            public bool playOnAwake { get { return s.m_PlayOnAwake; } set { s.m_PlayOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return s.m_StartLifetime; } set { s.m_StartLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.m_StartSpeed; } set { s.m_StartSpeed = value; } }
            public MinMaxCurve startSize { get { return s.m_StartSize; } set { s.m_StartSize = value; } }
            public MinMaxGradient startColor { get { return s.m_StartColor; } set { s.m_StartColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.m_Gravity; } set { s.m_Gravity = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.m_Space; } set { s.m_Space = value; } }
            public int maxParticles { get { return s.m_MaxParticles; } set { s.m_MaxParticles = Math.Max(0, value); } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_EmissionOn; } set { s.m_EmissionOn = value; } }
            public MinMaxCurve rateOverTime { get { return s.m_Rate; } set { s.m_Rate = value; } }
            public void SetBursts(Burst[] bursts) { s.m_Bursts = (Burst[])(bursts ?? new Burst[0]).Clone(); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_ShapeOn; } set { s.m_ShapeOn = value; } }
            public ParticleSystemShapeType shapeType { get { return s.m_ShapeType; } set { s.m_ShapeType = value; } }
            public float radius { get { return s.m_Radius; } set { s.m_Radius = value; } }
            public float angle { get { return s.m_Angle; } set { s.m_Angle = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_CollisionOn; } set { s.m_CollisionOn = value; } }
            public ParticleSystemCollisionType type { get { return s.m_CollisionType; } set { s.m_CollisionType = value; } }
            public ParticleSystemCollisionMode mode { get { return s.m_CollisionMode; } set { s.m_CollisionMode = value; } }
            public ParticleSystemCollisionQuality quality { get { return s.m_Quality; } set { s.m_Quality = value; } }
            public MinMaxCurve lifetimeLoss { get { return s.m_LifetimeLoss; } set { s.m_LifetimeLoss = value; } }
            public MinMaxCurve bounce { get { return s.m_Bounce; } set { s.m_Bounce = value; } }
            public MinMaxCurve dampen { get { return s.m_Dampen; } set { s.m_Dampen = value; } }
            public bool sendCollisionMessages { get { return s.m_SendMessages; } set { s.m_SendMessages = value; } }
            public LayerMask collidesWith { get { return s.m_CollidesWith; } set { s.m_CollidesWith = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_SizeOn; } set { s.m_SizeOn = value; } }
            public MinMaxCurve size { get { return s.m_Size; } set { s.m_Size = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get { return s.m_ColorOn; } set { s.m_ColorOn = value; } }
            public MinMaxGradient color { get { return s.m_Color; } set { s.m_Color = value; } }
        }
    }
}
