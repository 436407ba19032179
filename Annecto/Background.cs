/*
 * Builds the title scene's backdrop out of entities and tears it down again. Init creates five
 * entities: a full-screen background sprite, a left and a right particle emitter, an animated
 * butterfly, and a foreground sprite along the bottom. It keeps each one's id in a field, and
 * ShutDown kills those same five ids. The entities are owned by the Entity system, so Update has
 * nothing to drive. ShutDown relies on Init having run first, because the id fields are only
 * assigned there.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;

namespace Annecto
{
    /// <summary>
    /// Creates and manages all the background behaviors.
    /// </summary>
    public class Background : Subsystem
    {
        /// <summary>
        /// Entity ids are stored instead of entity references, so later access has to go through
        /// Entity.Kill or Entity.Find.
        /// </summary>
        private uint m_BackgroundId;
        private uint m_ButterflyId;
        private uint m_ForegroundId;

        /// <summary>
        /// Ids of the two particle emitters: the left one has negative X and the right one has
        /// positive X.
        /// </summary>
        private uint m_LEmitterId;
        private uint m_REmitterId;

        public override void Init()
        {
            {
                // Each braced block scopes its own e and psys, so the same local names can be
                // reused for every entity.
                var e = Entity.Create();

                e.Attach( new Drawable( Graphics.DrawLayerType.BackgroundLayer ) );

                e.Drawable.IsDiffuseMapped         = true;

                e.Drawable.IsGlowMapped            = true;
                e.Drawable.IsNormalMapped          = false;
                e.Drawable.DiffuseMapName          = "Textures/Background/Backgroundish";
                e.Drawable.GlowMapName             = "Textures/Background/Backgroundish";
                e.Drawable.GlowCoefficient         = 0.0f;

                // Scale is derived from a 1280 by 720 texel size rather than given in world units
                // directly; the foreground sprite uses the same call.
                e.Scale                   = Gameplay.ComputeScaleFromTexelSize(1280, 720);
                e.Position                = Vector2.Zero;
                e.Drawable.ZOrder         = 0.1f;

                m_BackgroundId = e.Id;
            }
            {
                var psys = new ParticleSettings();
                psys.maxParticles = 64;
                // The whole system is given the largest float lifetime, so it keeps emitting,
                // while each particle lives only ten seconds.
                psys.lifetime = float.MaxValue;
                psys.gradientTextureName = "Textures/Particles/Gradients/Magical";
                psys.perParticleLifetime = TimeSpan.FromSeconds(10.0);
                //normal
                psys.minStartSize = (2f);
                psys.maxStartSize = (3.3333333f);
                psys.minEndSize = (3.3333333f);
                psys.maxEndSize = (5.3333335f);
                psys.velocityScale      = 0.033f;

                var e = Entity.Create();

                e.Attach( new Emitter( Graphics.DrawLayerType.BackgroundLayer, psys ) );
                e.ParticleEmitter.EmissionRate          = 3;
                // Spawn positions are generated inside the rectangle described by these two
                // vectors, on the left (negative X) side of the scene.
                e.ParticleEmitter.PositionGenOverride   = Emitter.EmitRectangle( new Vector2(-6.75f, -1.5f), new Vector2(0.4f, 1.1f));

                m_LEmitterId = e.Id;
            }

            {
                var psys = new ParticleSettings();
                psys.maxParticles = 64;
                psys.lifetime = float.MaxValue;
                psys.gradientTextureName = "Textures/Particles/Gradients/Magical";
                psys.perParticleLifetime = TimeSpan.FromSeconds(10.0);
                //eye particles
                psys.minStartSize = ( 6 );
                psys.maxStartSize = ( 10 );
                psys.minEndSize = ( 10 );
                psys.maxEndSize = ( 16 );
                psys.velocityScale      = 0.1f;
                var e = Entity.Create();

                e.Attach( new Emitter( Graphics.DrawLayerType.BackgroundLayer, psys ) );
                e.ParticleEmitter.EmissionRate          = 4;
                // The spawn rectangle sits on the right (positive X) side, mirroring the left
                // emitter.
                e.ParticleEmitter.PositionGenOverride   = Emitter.EmitRectangle( new Vector2(7.0f, 0.25f ), new Vector2(1.0f, 3.25f) );

                m_REmitterId = e.Id;
            }

            {
                var e = Entity.Create();

                e.Attach( new Drawable( Graphics.DrawLayerType.ForegroundLayer ) );

                e.Drawable.IsGlowMapped         = true;
                e.Drawable.IsNormalMapped       = false;
                e.Drawable.GlowMapName          = "Textures/Misc/white";
                e.Drawable.GlowCoefficient      = 0.0f;
                // A ZOrder of 0.999 is well above the foreground sprite's 0.1 within the same
                // ForegroundLayer.
                e.Drawable.ZOrder               = 0.999f;

                // The last argument works out to 0.112 * 30 * 1 = 3.36. The returned id links the
                // drawable to the animation, so no diffuse map name is set on this entity.
                uint texID = AnnectoGame.TheGame.Graphics.CreateAnimation( "Textures/Animations/butterfly", 11, 11, 101, 0.112f * 30.0f * 1.0f );
                e.Drawable.AnimationID = texID;

                e.Position                      = new Vector2( 4.5f, -4.1f );

                m_ButterflyId = e.Id;
            }

            {
                var e = Entity.Create();

                e.Attach( new Drawable( Graphics.DrawLayerType.ForegroundLayer ) );

                e.Drawable.IsDiffuseMapped         = true;
                e.Drawable.DiffuseMapName          = "Textures/Background/Foreground";
                e.Drawable.IsNormalMapped          = false;
                e.Drawable.IsGlowMapped            = true;
                e.Drawable.GlowMapName             = "Textures/Background/Foreground";
                e.Drawable.GlowCoefficient         = 0.0f;

                e.Scale                   = Gameplay.ComputeScaleFromTexelSize(1280, 720);
                // The sprite's center is placed half its height above y = -4.5, so its bottom edge
                // sits at -4.5 if Scale.Y is the height; for example, Scale.Y = 2 gives a center
                // of -3.5.
                e.Position                = Vector2.UnitY * ( -4.5f + e.Scale.Y * 0.5f );
                e.Drawable.ZOrder         = 0.1f;

                m_ForegroundId = e.Id;
            }
        }
        /// <summary>
        /// Nothing happens per frame here; all behavior is configured once in Init.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
        }
        /// <summary>
        /// Kills every entity that Init created, using the stored ids.
        /// </summary>
        public override void ShutDown()
        {
            Entity.Kill( m_BackgroundId );
            Entity.Kill( m_ButterflyId );
            Entity.Kill( m_ForegroundId );
            Entity.Kill( m_LEmitterId );
            Entity.Kill( m_REmitterId );
        }
        public Background()
        {
        }
    }
}
