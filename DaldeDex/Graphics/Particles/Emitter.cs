using System;
using System.Linq;
using DaldeDex;

using Microsoft.Xna.Framework;
using DaldeDex.Graphics;

namespace DaldeDex.Graphics.Particles
{
    public class Emitter : Component<Emitter>
    {
        public Graphics.DrawLayerType DrawLayer { get { return m_DrawLayer; } }
        public ParticleSettings SystemSettings { get { return m_Settings; } }

        public float EmissionRate
        {
            // Stored as a period: a rate of 20 per second keeps 0.05 s between particles.
            get { return 1.0f / m_TimeBetweenParticles; }
            set { m_TimeBetweenParticles = 1.0f / value; }
        }

        public bool ComputeParticlePositions
        {
            get { return m_ComputeFixedParticlePositions; }
            set
            {
                // only change the update function if there is a change
                if (value != m_ComputeFixedParticlePositions)
                {
                    m_ComputeFixedParticlePositions = value;

                    // decide the correct update function
                    if (value)
                        m_UpdateFunc = UpdateWithFix;
                    else
                        m_UpdateFunc = UpdateWithoutFix;
                }
            }
        }

        public bool GenerateRandomVelocities
        {
            get { return m_RandomVelocityGen; }
            set
            {
                // only change the method of random generation if there is a change
                if (m_RandomVelocityGen != value || m_VelocityGenOverrideEnabled)
                {
                    m_RandomVelocityGen = value;
                    m_VelocityGenOverrideEnabled = false;

                    // decide the correct velocity generation method
                    if (value)
                        m_VelocityGen = RandomVector2;
                    else
                        m_VelocityGen = ZeroVector;
                }
            }
        }

        /// <summary>
        /// Stays in effect until GenerateRandomVelocities is assigned again.
        /// </summary>
        public VectorGenDelegate VelocityGenOverride { set { m_VelocityGen = value; m_VelocityGenOverrideEnabled = true; } }

        public static VectorGenDelegate EmitRectangle(Vector2 center, Vector2 halfExt)
        {
            return () =>
            {
                // Each axis is uniform in [-1, 1), so positions fall inside center ± halfExt.
                float x = 2.0f * (float)ParticleSystem.random.NextDouble() - 1.0f;
                float y = 2.0f * (float)ParticleSystem.random.NextDouble() - 1.0f;
                return new Vector2(center.X + x * halfExt.X, center.Y + y * halfExt.Y);
            };
        }

        public bool GenerateRandomPositions
        {
            get { return m_RandomPositionGen; }
            set
            {
                // only change the method of random generation if there is a change
                if (m_RandomPositionGen != value || m_PositionGenOverrideEnabled)
                {
                    m_RandomPositionGen = value;
                    m_PositionGenOverrideEnabled = false;

                    // decide the correct position generation method
                    if (value)
                        m_PositionGen = RandomVector2;
                    else
                        m_PositionGen = ZeroVector;
                }
            }
        }

        /// <summary>
        /// Positions returned here are added to the owner's position on emission.
        /// </summary>
        public VectorGenDelegate PositionGenOverride { set { m_PositionGen = value; m_PositionGenOverrideEnabled = true; } }

        Graphics.DrawLayerType m_DrawLayer;

        ParticleSystem m_ParticleSystem;
        ParticleSettings m_Settings;
        Vector2 m_PreviousPosition;

        float m_TimeLeftOver;                       // relevant when computing particle positions from previous frame
        float m_ElapsedTime;                        // time elapsed since beginning to emit particles
        float m_TimeBetweenParticles;               // we generate new particles every x seconds
        float m_TimeSinceEmit;                      // when this value exceeds m_TimeBetweenParticles, a particle is emitted and the variable is reset to 0

        // instead of having boolean checks in the update function, we'll just assign the correct function that should be called once when an entity changes
        delegate void EmitterUpdateDelegate(float dt);

        bool m_ComputeFixedParticlePositions;      // for fast moving emitters (ie; missiles), we should calculate exact positions to make sure there are no holes in the particle stream

        bool m_RandomVelocityGen;                   // true if random particle velocities should be generated
        bool m_VelocityGenOverrideEnabled;          // if the delegate was overrided, it stays overriden until the users set the value on their own
        bool m_RandomPositionGen;                   // true if random particle positions should be generated
        bool m_PositionGenOverrideEnabled;          // if the delegate was overrided, it stays overriden until the users set the value on their own

        EmitterUpdateDelegate m_UpdateFunc;
        public delegate Vector2 VectorGenDelegate();        // generate a Vector2 to be passed to the particle for setup
        VectorGenDelegate m_VelocityGen;
        VectorGenDelegate m_PositionGen;

        public Emitter(ParticleSettings settings)
        {
            m_ParticleSystem = null;

            // Stays 0 until Initialize or EmissionRate sets a period.
            m_TimeBetweenParticles = 0;

            m_PreviousPosition = Vector2.Zero;
            m_TimeLeftOver = 0.0f;
            m_ElapsedTime = 0.0f;
            m_TimeSinceEmit = 0.0f;

            // default behaviour is not computing particle positions
            m_ComputeFixedParticlePositions = false;

            // default emitter will generate particles with zero velocity
            m_RandomVelocityGen = false;
            m_VelocityGenOverrideEnabled = false;

            // default emitter will generate particles in entity position
            m_RandomPositionGen = false;
            m_PositionGenOverrideEnabled = false;

            // set the default update and velocity generation function
            m_UpdateFunc = UpdateWithoutFix;
            // Defaults give particles at the owner's position with zero velocity.
            m_VelocityGen = ZeroVector;
            m_PositionGen = ZeroVector;

            m_DrawLayer = DaldeDex.Graphics.Graphics.DrawLayerType.GameBoardLayer;
            m_Settings = settings;
        }

        public Emitter(Graphics.DrawLayerType drawLayer, ParticleSettings settings)
        {
            m_ParticleSystem = null;

            m_TimeBetweenParticles = 0;

            m_PreviousPosition = Vector2.Zero;
            m_TimeLeftOver = 0.0f;
            m_ElapsedTime = 0.0f;
            m_TimeSinceEmit = 0.0f;

            // default behaviour is not computing particle positions
            m_ComputeFixedParticlePositions = false;

            // default emitter will generate particles with zero velocity
            m_RandomVelocityGen = false;
            m_VelocityGenOverrideEnabled = false;

            // default emitter will generate particles in entity position
            m_RandomPositionGen = false;
            m_PositionGenOverrideEnabled = false;

            // set the default update and velocity generation function
            m_UpdateFunc = UpdateWithoutFix;
            m_VelocityGen = ZeroVector;
            m_PositionGen = ZeroVector;

            m_DrawLayer = drawLayer;
            m_Settings = settings;
        }

        public override void Init()
        {

        }

        public override void ShutDown()
        {
            // Requires Initialize to have been called; m_ParticleSystem is null until then.
            m_ParticleSystem.ShutDown();
        }

        public void Initialize(ParticleSystem particleSystem, float particlesPerSecond, Vector2 initialPosition)
        {
            m_ParticleSystem = particleSystem;
            // particlesPerSecond of 10 gives a 0.1 s period.
            m_TimeBetweenParticles = 1.0f / particlesPerSecond;
            m_PreviousPosition = initialPosition;
        }

        public void Update(float deltaTime)
        {
            // Elapsed time is tracked for both update modes and compared with the settings
            // lifetime to stop emitting.
            m_ElapsedTime += deltaTime;

            // forward the work to the update function
            m_UpdateFunc(deltaTime);
        }

        public void Draw()
        {
            m_ParticleSystem.Draw();
        }

        void UpdateWithFix(float deltaTime)
        {
            // A zero step would divide by zero in the velocity and lerp below, so emission is
            // skipped, but the previous position is still refreshed.
            if (deltaTime > 0.0f)
            {
                m_ParticleSystem.Update(deltaTime);

                // Particles inherit the owner's average velocity over this frame.
                Vector2 entityVelocity = (Owner.Position - m_PreviousPosition) / deltaTime;

                // Carries the unemitted remainder into this frame; starting timeComputed negative
                // places the first particle where the previous frame's spacing left off.
                float timeToCompute = m_TimeLeftOver + deltaTime;
                float timeComputed = -m_TimeLeftOver;

                while (timeToCompute > m_TimeBetweenParticles)
                {
                    timeComputed += m_TimeBetweenParticles;
                    timeToCompute -= m_TimeBetweenParticles;

                    // lerp the position based upon the time difference from previous
                    Vector2 position = Vector2.Lerp(m_PreviousPosition, Owner.Position, timeComputed / deltaTime);

                    // The loop still advances the timing after the lifetime has passed; only the
                    // particle creation stops.
                    if (m_ElapsedTime < m_ParticleSystem.Settings.lifetime)
                        m_ParticleSystem.AddParticle(position + m_PositionGen(), entityVelocity + m_VelocityGen());
                }
                // The remainder, below one period, is carried to the next frame.
                m_TimeLeftOver = timeToCompute;
            }
            m_PreviousPosition = Owner.Position;
        }

        void UpdateWithoutFix(float deltaTime)
        {
            m_ParticleSystem.Update(deltaTime);

            if (m_ElapsedTime < m_ParticleSystem.Settings.lifetime)
            {
                m_TimeSinceEmit += deltaTime;
                if (m_TimeSinceEmit > m_TimeBetweenParticles)
                {
                    // Emits one particle per whole elapsed period, e.g. 0.25 s at a 0.1 s period
                    // gives 2.
                    for (uint n = (uint)(m_TimeSinceEmit / m_TimeBetweenParticles); n > 0; --n)
                    {
                        m_ParticleSystem.AddParticle(Owner.Position + m_PositionGen(), m_VelocityGen());
                    }

                    // The fractional remainder is dropped here rather than carried over.
                    m_TimeSinceEmit = 0.0f;
                }
            }
        }

        static Vector2 RandomVector2()
        {
            float x = (float)(2.0 * ParticleSystem.random.NextDouble() - 1.0);
            float y = (float)(2.0 * ParticleSystem.random.NextDouble() - 1.0);

            Vector2 vec = new Vector2(x, y);
            // Produces a unit direction; a sampled (0, 0) cannot be given a direction.
            vec.Normalize();

            return vec;
        }

        static Vector2 ZeroVector()
        {
            return Vector2.Zero;
        }
    }
}
