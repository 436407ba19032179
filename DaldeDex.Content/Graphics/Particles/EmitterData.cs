using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace DaldeDex.Graphics.Particles
{
    public sealed class EmitterData
    {
        public const int MAX_ALLOWED_PARTICLES = 2048;

        // Emitter properties
        public string Name { get; set; }
        /// <summary>
        /// Seconds before this emitter starts emitting; added into EffectData.TotalDuration.
        /// </summary>
        public double StartDelay { get; set; }                // Starting delay
        /// <summary>
        /// Emission span in seconds; particles emitted at its end still live for Lifetime more.
        /// </summary>
        public double Duration { get; set; }                  // Emission duration

        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        /// <summary>
        /// Built fresh from OffsetX and OffsetY on every read, so it cannot be set directly.
        /// </summary>
        public Vector2 Offset { get { return new Vector2(OffsetX, OffsetY); } }     // Emitter offset

        // Appearance properties
        public string DiffuseTexture { get; set; }            // Emitter diffuse texture
        public string GradientTexture { get; set; }           // Color gradient texture
        public Color MinColor { get; set; }                   // Minimum color channel value
        public Color MaxColor { get; set; }                   // Maximum color channel value

        // Blending properties
        public Blend SourceBlend { get; set; }                // Emitter source blend factor
        public Blend DestinationBlend { get; set; }           // Emitter destination blend factor

        // Movement properties
        public float Lifetime { get; set; }                   // Particle lifetime (sec.)
        public float EmissionRate { get; set; }               // Emission rate (particle/sec.)
        public float MinStartVelocityX { get; set; }          // Minimum starting horizontal velocity (pixel/sec.)
        public float MaxStartVelocityX { get; set; }          // Maximum starting horizontal velocity (pixel/sec.)
        public float MinStartVelocityY { get; set; }          // Minimum starting vertical velocity (pixel/sec.)
        public float MaxStartVelocityY { get; set; }          // Maximum starting vertical velocity (pixel/sec.)
        public float VelocityScale { get; set; }              // Velocity scale factor over the particle lifetime
        public float EndVelocity { get; set; }                // Velocity at the end of the particle lifetime
        public float GravityX { get; set; }                   // Determines how gravity affects the horizontal velocity
        public float GravityY { get; set; }                   // Determines how gravity affects the vertical velocity
        public float MinRotateSpeed { get; set; }             // Minimum rotational speed in radians
        public float MaxRotateSpeed { get; set; }             // Maximum rotational speed in radians

        // Size properties
        public float MinStartSize { get; set; }               // Minimum starting particle size (pixel)
        public float MaxStartSize { get; set; }               // Maximum starting particle size (pixel)
        public float MinEndSize { get; set; }                 // Minimum particle size at the end of its lifetime (pixel)
        public float MaxEndSize { get; set; }                 // Maximum particle size at the end of its lifetime (pixel)

        private int m_MaxParticles;                           // Maximum number of particles to use
        public int MaximumParticles {
            get {
                return m_MaxParticles;
            }
            set {
                // Values below 0 become 0 and values above 2048 become 2048; e.g. 5000 stores
                // 2048, -3 stores 0. The clamp runs through float, so large ints lose precision
                // before the cast back.
                m_MaxParticles = (int)MathHelper.Clamp(value, 0f, MAX_ALLOWED_PARTICLES);
            }
        }
    }
}
