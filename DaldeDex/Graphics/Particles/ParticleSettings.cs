using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DaldeDex.Graphics.Particles
{
    /// <summary>
    /// The full set of parameters used to manipulate the particle system's behavior
    /// </summary>
    public class ParticleSettings
    {
        public float lifetime = 5.0f;
        public float perParticleLifetimeRandomness;

        // The texture to use for particles.
        public string textureName = "Textures/Particles/DefaultParticle";
        /// <summary>
        /// Named textures are loaded by this content path.
        /// </summary>
        public string gradientTextureName = "Textures/Particles/Gradients/DefaultGradient";
        public float minRotateSpeed;
        public float maxRotateSpeed;

        // Maximum number of particles which can be visible at once.
        public int maxParticles = 1000;

        // Lifespan of each individual particle.
        public TimeSpan perParticleLifetime = TimeSpan.FromSeconds(5);
        
        //Ignored as it's not implemented
        public float emitterVelocitySensitivity = 1.0f;

        // Range of values controlling the particle direction and speed in the X direction
        public float minHorizontalVelocity = -1.0f;
        public float maxHorizontalVelocity = 1.0f;

        // Range of values controlling the particle direction and speed in the Y direction
        public float minVerticalVelocity = -1;
        public float maxVerticalVelocity = 1;

        //A scalar multiplier for the X/Y velocity values
        public float velocityScale = 1;

        // Direction applied to all particles to simulate wind or gravity
        public Vector2 gravity = Vector2.Zero;

        //How fast a particle stops moving once inserted if at all
        public float endVelocity = 1.0f;
        
        // Range of values controlling particle color
        public Color minColor = Color.White;
        public Color maxColor = Color.White;

        // Range of values controlling particle size, at birth and at the end of their lifetime
        public float minStartSize = 50;
        public float maxStartSize = 50;
        public float minEndSize = 20;
        public float maxEndSize = 20;

        // Blend state to use when rendering with this particle system
        public BlendState blendState = DefaultBlendState;
                
        // Initialize this as a static member to avoid garbage allocations from instantiating new ones
        public readonly static BlendState DefaultBlendState = new BlendState()
        {
            ColorSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.One,
            AlphaSourceBlend = Blend.SourceAlpha,
            AlphaDestinationBlend = Blend.InverseSourceAlpha,
        };
    }
}
