using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using XnaEffect = Microsoft.Xna.Framework.Graphics.Effect;

namespace DaldeDex.Graphics.Particles
{
    /// <summary>
    /// ParticleSystem is a generic implementation of a GPU-animated particle system.
    /// </summary>
    public class ParticleSystem
    {
		#region Methods

		/// <summary>
		/// Initializes a new instance of the <see cref="ParticleSystem"/> class.
		/// </summary>
		/// <param name="dev">The device.</param>
		/// <param name="content">The content.</param>
		/// <param name="projMatrix">The projection matrix.</param>
		/// <param name="settings">The settings.</param>
		public ParticleSystem(GraphicsDevice dev, ContentManager content, Matrix projMatrix, ParticleSettings settings)
		{
			// Set debugging id
			m_DebugId = s_NextDebugId++;

			// Take the expected parameters
			m_Device = dev;
			m_Content = content;
			m_ProjectionMatrix = projMatrix;

			m_Settings = settings;

			// Keep an eye on the number of particles	
			if (m_Settings.maxParticles > 2048) {
				m_Settings.maxParticles = 2048;
			}

			// Init, inits
			using (new Profiler.TimedBlock("ParticleSystem.LoadParticleEffect"))
			{
				LoadParticleEffect();
			}
			using (new Profiler.TimedBlock("ParticleSystem.SettingsReinit"))
			{
				// The particle array has to exist before the buffer is filled, and
				// SetShaderConstants needs the effect loaded just above.
				SettingsReinit();
			}

			// Preallocate buffers
			using (new Profiler.TimedBlock("ParticleSystem.DynamicVertexBuffer"))
			{
				// Four vertices per particle, one for each corner of the quad.
				m_VertexBuffer = SharedResources.AllocVertexBuffer(m_Settings.maxParticles * 4, m_Device);
			}
		}


        /// <summary>
        /// Updates the settings after they change on-the-fly. Requires reallocation of internal buffers.
        /// </summary>
        private void SettingsReinit()
        {
			// Allocate the particle array
			using (new Profiler.TimedBlock("allocating verts"))
			{
				// Recreating the array drops every live particle, and the four queue indices are
				// left where they were.
				m_Particles = new ParticleVertex[m_Settings.maxParticles * 4];
			}
			    
			// Set up the constant values on the shaders	
			SetShaderConstants();
		}
        

        /// <summary>
        /// Helper for loading and initializing the particle effect.
        /// </summary>
        private void LoadParticleEffect()
        {
			m_ParticleEffect = SharedResources.AllocShaderEffect();

			using (new Profiler.TimedBlock("LoadParticleEffect: Set params"))
			{
				// Look up shortcuts for parameters that change every frame.
				var parameters = m_ParticleEffect.Parameters;

				m_EffectTimeParameter = parameters["CurrentTime"];
			}
        }


        /// <summary>
        /// Helper for computing the world space size a particle
        /// should have to cover the specified number of pixels.
        /// </summary>
        private float ComputeWorldSpaceParticleSize(float pixelParticleSize)
        {
            // M22 is the vertical projection scale, so e.g. 10 pixels with M22 = 2 gives a clip
            // size of 5 and a radius of 2.5.
            float projectionScale = m_ProjectionMatrix.M22;

            // Convert the desired size by the vertical projection scale.
            float clipSpaceParticleSize = pixelParticleSize / projectionScale;

            // Divide by 2 to get a radius rather than a diameter.
            return clipSpaceParticleSize * 0.5f;
        }
        

        /// <summary>
        /// Helper for uploading new values to our shader technique constants.
        /// Called during initialization.
        /// </summary>
        private void SetShaderConstants()
        {
			using (new Profiler.TimedBlock("SetShaderConstants"))
			{
				// Convert all parameters to world space for the shader. This is not supreme ideal shader-wise, but quite comfortable from a game side.
				var parameters = m_ParticleEffect.Parameters;

				parameters["Duration"].SetValue((float)m_Settings.perParticleLifetime.TotalSeconds);
				parameters["DurationRandomness"].SetValue(m_Settings.perParticleLifetimeRandomness);
				parameters["Gravity"].SetValue(m_Settings.gravity);
				parameters["EndVelocity"].SetValue(m_Settings.endVelocity);
				parameters["MinColor"].SetValue(m_Settings.minColor.ToVector4());
				parameters["MaxColor"].SetValue(m_Settings.maxColor.ToVector4());
				parameters["RotateSpeed"].SetValue(new Vector2(	m_Settings.minRotateSpeed, 
					m_Settings.maxRotateSpeed));

				float minStartSize = ComputeWorldSpaceParticleSize(m_Settings.minStartSize);
				float maxStartSize = ComputeWorldSpaceParticleSize(m_Settings.maxStartSize);

				parameters["StartSize"].SetValue(new Vector2(minStartSize, maxStartSize));

				float minEndSize = ComputeWorldSpaceParticleSize(m_Settings.minEndSize);
				float maxEndSize = ComputeWorldSpaceParticleSize(m_Settings.maxEndSize);

				parameters["EndSize"].SetValue(new Vector2(minEndSize, maxEndSize));

				// Load the particle texture, and set it onto the effect.
				Texture2D texture;
				using (new Profiler.TimedBlock("SetShaderConstants: Load particle texture"))
				{
					// The textures come through the ContentManager cache, so systems sharing a
					// texture name get the same instance.
					texture = m_Content.Load<Texture2D>(m_Settings.textureName);
				}
				parameters["Texture"].SetValue(texture);

				// Load the gradient texture, and set it onto the effect.
				using (new Profiler.TimedBlock("SetShaderConstants: Load gradient texture"))
				{
					texture = m_Content.Load<Texture2D>(m_Settings.gradientTextureName);
				}
				parameters["Gradient"].SetValue(texture);
			}
        }
        

        /// <summary>
        /// Call Update regularly.
        /// </summary>
        public void Update(float deltaTime)
        {
            // Particle ages are measured against this clock, so it has to move forward before
            // particles are retired.
            m_CurrentTime += deltaTime;
        
            RetireActiveParticles();
            FreeRetiredParticles();

            // If we let our timer go on increasing for ever, it would eventually
            // run out of floating point precision, at which point the particles
            // would render incorrectly. An easy way to prevent this is to notice
            // that the time value doesn't matter when no particles are being drawn,
            // so we can reset it back to zero any time the active queue is empty.

            if (m_FirstActiveParticle == m_FirstFreeParticle)
                m_CurrentTime = 0;

            // Once nothing is retired the draw counter can be reset, because no retired particle
            // stores a counter value any more.
            if (m_FirstRetiredParticle == m_FirstActiveParticle)
                m_DrawCounter = 0;
        }

        /// <summary>
        /// Shuts down the particle system, and frees resources it uses.
        /// </summary>
        public void ShutDown()
        {
            // Free effect
			SharedResources.FreeShaderEffect(m_ParticleEffect);

            // Free the particle buffer
			SharedResources.FreeVertexBuffer(m_VertexBuffer);
        }



        /// <summary>
        /// Helper for checking when active particles have reached the end of
        /// their life. It moves old particles from the active area of the queue
        /// to the retired section.
        /// </summary>
        private void RetireActiveParticles()
        {
			float particleDuration = (float)m_Settings.perParticleLifetime.TotalSeconds;

			// Particles retire oldest first, and the walk stops at the first one that is still
			// alive, since later particles were spawned later.
			while (m_FirstActiveParticle != m_FirstNewParticle) {
				// Is this particle old enough to retire?
				// We multiply the active particle index by four, because each
				// particle consists of a quad that is made up of four vertices.
                float particleAge = m_CurrentTime - m_Particles[m_FirstActiveParticle * 4].time;

				// Uses the base lifetime only, so per-particle duration randomness in the shader
				// is not taken into account here.
				if (particleAge < particleDuration)
					break;

				// Remember the time at which we retired this particle.
                m_Particles[m_FirstActiveParticle * 4].time = m_DrawCounter;

				// Move the particle from the active to the retired queue.
				m_FirstActiveParticle++;

				if (m_FirstActiveParticle >= m_Settings.maxParticles) {
					m_FirstActiveParticle = 0;
				}
			}
		}
        

        /// <summary>
        /// Helper for checking when retired particles have been kept around long
        /// enough that we can be sure the GPU is no longer using them. It moves
        /// old particles from the retired area of the queue to the free section.
        /// </summary>
        private void FreeRetiredParticles()
        {
            // A retired slot is only reused once three draws have passed, so a vertex range the
            // GPU may still be reading is never overwritten.
            while (m_FirstRetiredParticle != m_FirstActiveParticle)
            {
                // Has this particle been unused long enough that
                // the GPU is sure to be finished with it?
                // We multiply the active particle index by four, because each
                // particle consists of a quad that is made up of four vertices.
                int age = m_DrawCounter - (int)m_Particles[m_FirstRetiredParticle * 4].time;

                // The GPU is never supposed to get more than 2 frames behind the CPU.
                // We add 1 to that, just to be safe in case of buggy drivers that
                // might bend the rules and let the GPU get further behind.
                if (age < 3)
                    break;

                // Move the particle from the retired to the free queue - decrement count, so we can calculate how many particles in use for debug draw
                m_ParticlesInUse--;

                // The index wraps at maxParticles, so the four indices act as a ring where free ->
                // new -> active -> retired -> free.
                m_FirstRetiredParticle++;
                if (m_FirstRetiredParticle >= m_Settings.maxParticles)
                    m_FirstRetiredParticle = 0;
            }
        }

        #endregion


        #region Draw

        /// <summary>
        /// Draw the particle system.
        /// </summary>
        public void Draw()
        {
            // If content is lost, restore its buffer
            if (m_VertexBuffer.IsContentLost)
            {
				( (VertexBuffer)m_VertexBuffer).SetData(m_Particles);
            }
		    
            // If there are any particles waiting in the newly added queue,
            // we'd better upload them to the GPU ready for drawing.
            if (m_FirstNewParticle != m_FirstFreeParticle)
                AddNewParticlesToVertexBuffer();
		    
            // If there are any active particles, draw them now!
            if (m_FirstActiveParticle != m_FirstFreeParticle)
            {
                // Depth is set read-only for drawing and put back to Default at the end.
                SetParticleRenderStates();
		    
                // Set an effect parameter describing the current time. All the vertex
                // shader particle animation is keyed off this value.
                m_EffectTimeParameter.SetValue(m_CurrentTime);
		    
                // Set the particle vertex and index buffer.
				m_Device.SetVertexBuffer(m_VertexBuffer);
                m_Device.Indices = SharedResources.SharedStaticIndexBuffer;
		    
                // Activate the particle effect.
                foreach (EffectPass pass in m_ParticleEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();

                    // Each quad uses 4 vertices and 6 indices, i.e. 2 triangles, so e.g. particles
                    // 3..7 start at vertex 12 and index 18 and draw 8 triangles.
                    if (m_FirstActiveParticle < m_FirstFreeParticle)
                    {
                        // If the active particles are all in one consecutive range,
                        // we can draw them all in a single call.
                        m_Device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                                        0, 
                                                        m_FirstActiveParticle * 4,
                                                        (m_FirstFreeParticle - m_FirstActiveParticle) * 4,
                                                        m_FirstActiveParticle * 6,
                                                        (m_FirstFreeParticle - m_FirstActiveParticle) * 2);
                    }
                    else
                    {
                        // If the active particle range wraps past the end of the queue
                        // back to the start, we must split them over two draw calls.
                        m_Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 
                                                        m_FirstActiveParticle * 4,
                                                        (m_Settings.maxParticles - m_FirstActiveParticle) * 4,
                                                        m_FirstActiveParticle * 6,
                                                        (m_Settings.maxParticles - m_FirstActiveParticle) * 2);
                        // When the ring wraps exactly at the end there is nothing left in the
                        // first part to draw.
                        if (m_FirstFreeParticle > 0)
                        {
                            m_Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 
                                                            0, 
                                                            m_FirstFreeParticle * 4, 
                                                            0,
                                                            m_FirstFreeParticle * 2);
                        }
                    }
                }
                
                m_Device.DepthStencilState = DepthStencilState.Default;
            }

            
            // Count this draw call
            m_DrawCounter++;
        }

        /// <summary>
        /// Helper for uploading new particles from our managed
        /// array to the GPU vertex buffer.
        /// </summary>
        private void AddNewParticlesToVertexBuffer()
        {
            // Must match the size of ParticleVertex; byte offsets are slot × 4 vertices × 28
            // bytes.
            int stride = 28;

            // If the new particles are all in one consecutive range,
            // we can upload them all in a single call.
            if (m_FirstNewParticle < m_FirstFreeParticle)
            {
                // NoOverwrite lets the upload leave alone the regions the GPU may still be drawing
                // from; this only holds because retired slots wait three draws.
                m_VertexBuffer.SetData(m_FirstNewParticle * stride * 4, m_Particles,
                                        m_FirstNewParticle * 4,
                                        (m_FirstFreeParticle - m_FirstNewParticle) * 4,
                                        stride, SetDataOptions.NoOverwrite);
            }
            else
            {
                // If the new particle range wraps past the end of the queue
                // back to the start, we must split them over two upload calls.
                m_VertexBuffer.SetData(m_FirstNewParticle * stride * 4, m_Particles,
                                        m_FirstNewParticle * 4,
                                        (m_Settings.maxParticles - m_FirstNewParticle) * 4,
                                        stride, SetDataOptions.NoOverwrite);

                // When the wrap lands exactly at the end of the array there is no second chunk to
                // upload.
                if (m_FirstFreeParticle > 0)
                {
                    m_VertexBuffer.SetData(0, m_Particles,
                                            0,
                                            m_FirstFreeParticle * 4,
                                            stride, SetDataOptions.NoOverwrite);
                }
            }


            // Move the particles we just uploaded from the new to the active queue.
            m_FirstNewParticle = m_FirstFreeParticle;
        }

        /// <summary>
        /// Helper for setting the renderstates used to draw particles.
        /// </summary>
        private void SetParticleRenderStates()
        {
            // Additionally pass the blend mode (because whyever)
            m_Device.BlendState = m_Settings.blendState;

            m_Device.DepthStencilState = DepthStencilState.DepthRead;
        }

        #endregion

        #region Particle emitting

        // Arbitrary, but should be well random - even if TOTALLY not thread safe...
        public static System.Random random = new System.Random();

        /// <summary>
        /// Adds a new particle to the system.
        /// </summary>
        public void AddParticle(Vector2 position, Vector2 velocity)
        {
            // If there are no free particles, we just have to give up.
            int nextFreeParticle = m_FirstFreeParticle + 1;

            // One slot always stays empty, so a full ring holds maxParticles − 1 particles and can
            // still be told apart from an empty one.
            if (nextFreeParticle >= m_Settings.maxParticles)
                nextFreeParticle = 0;

            if (nextFreeParticle == m_FirstRetiredParticle)
                return;

            // Emitting stops once the system clock passes the configured lifetime, and the clock
            // starts over from zero only when no particles are alive.
            if (m_Settings.lifetime < m_CurrentTime)
            {
                return;
            }

            // Adjust the input velocity based on how much
            // this particle system wants to be affected by it.
            velocity *= m_Settings.emitterVelocitySensitivity;

            // Adjust the velocity based on settings
            velocity.X += MathHelper.Lerp(m_Settings.minHorizontalVelocity, m_Settings.maxHorizontalVelocity,
                                          (float)random.NextDouble());		        

            velocity.Y += MathHelper.Lerp(m_Settings.minVerticalVelocity, m_Settings.maxVerticalVelocity,
                                          (float)random.NextDouble());


            // Scale the result
            velocity *= m_Settings.velocityScale;

            // Random(255) gives 0..254, so no channel ever reaches 255.
            Color randomValues = new Color(
                         (byte)random.Next(255),
                         (byte)random.Next(255),
                         (byte)random.Next(255),
                         (byte)random.Next(255));

            // Fill in the particle vertex structure. We can fill in the constant
            // fields here, but the per-vertex ones are done in the shader.
            for (int i = 0; i < 4; i++)
            {
                m_Particles[m_FirstFreeParticle * 4 + i].position = position;
                m_Particles[m_FirstFreeParticle * 4 + i].velocity = velocity;
                m_Particles[m_FirstFreeParticle * 4 + i].random = randomValues;
                // All four corners store the spawn time; RetireActiveParticles only reads it from
                // the first vertex of each quad.
                m_Particles[m_FirstFreeParticle * 4 + i].time = m_CurrentTime;
            }

            m_Particles[m_FirstFreeParticle * 4 + 0].corner = new Microsoft.Xna.Framework.Graphics.PackedVector.Short2(-1, -1);
            m_Particles[m_FirstFreeParticle * 4 + 1].corner = new Microsoft.Xna.Framework.Graphics.PackedVector.Short2(1, -1);
            m_Particles[m_FirstFreeParticle * 4 + 2].corner = new Microsoft.Xna.Framework.Graphics.PackedVector.Short2(1, 1);
            m_Particles[m_FirstFreeParticle * 4 + 3].corner = new Microsoft.Xna.Framework.Graphics.PackedVector.Short2(-1, 1);

            // Track usage for debugging
            m_ParticlesInUse++;
            // The high-water mark is static and covers every particle system in the process.
            if (m_ParticlesInUse > HighestNumberOfParticlesForAnySystem)
                HighestNumberOfParticlesForAnySystem = m_ParticlesInUse;

            // Now that we have placed one particle, time to advance the counter
            m_FirstFreeParticle = nextFreeParticle;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The settings of this particle system.
        /// </summary>
        public ParticleSettings Settings
        {
            get { return m_Settings; }
        }

        #endregion

        #region Fields

		// Static parts

		private static long s_NextDebugId = 1;

        /// <summary>
        /// Never reset here, so it keeps the peak over the whole run.
        /// </summary>
        public static int HighestNumberOfParticlesForAnySystem { get; private set; }

		// Members

		private long									m_DebugId;

		// Settings class controls the appearance and animation of this particle system
		private ParticleSettings						m_Settings;


		private readonly Microsoft.Xna.Framework.Content.ContentManager m_Content;
		private readonly Microsoft.Xna.Framework.Graphics.GraphicsDevice m_Device;

		// Custom effect for drawing particles. This computes the particle
		// animation entirely in the vertex shader: no per-particle CPU work required!
		private XnaEffect								m_ParticleEffect;
		private EffectParameter							m_EffectTimeParameter;

		// Array of particles, treated as a circular queue.
		private ParticleVertex[]						m_Particles;


		// Vertex buffer holds particle data uploaded from the managed array.
		private DynamicVertexBuffer						m_VertexBuffer;


		// If there are any particles waiting in the newly added queue, [FirstNewParticle,FirstFreeParticle)
		// we need to upload them to the GPU.
		int												m_FirstNewParticle;
		int												m_FirstActiveParticle;
		int												m_FirstFreeParticle;
		int												m_FirstRetiredParticle;

		// Store the current time, in seconds.
		float											m_CurrentTime;

		// Count how many times Draw has been called. This is used to know when it is safe to retire old particles back into the free list.
		int												m_DrawCounter;
		Matrix											m_ProjectionMatrix;

		// Internal debug var
		int												m_ParticlesInUse;

        #endregion
    }
}
