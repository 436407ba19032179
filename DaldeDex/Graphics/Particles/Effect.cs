using System;
using System.IO;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static DaldeDex.Graphics.Graphics;

namespace DaldeDex.Graphics.Particles
{
    /// <summary>
    /// Entry point for particle effects: loads effect definitions by name, caches them, and
    /// schedules one emitter entity per emitter definition on an action queue.
    /// </summary>
    public static class Effect
    {
        /// <summary>
        /// Both statics are created here, so every Fire and Persist overload finds them ready
        /// without a null check.
        /// </summary>
        static Effect()
        {
            s_DefaultEffectActions = new ActionQueue();
            s_LoadedEffects = new Dictionary<string, EffectData>();
        }

        // Later on it may be desirable to initialize other action queues
        // As of now, only the default action queue exists, since I'm focusing on real-time initialization
        // But this lets us lazily initialize them when they're passed into functions
        public static void UpdateSystem(GameTime gameTime)
        {
			using( new Profiler.TimedBlock( "EffectActions" ) )
            	s_DefaultEffectActions.Update(gameTime);
        }

        private static ActionQueue s_DefaultEffectActions;
        private static Dictionary<string, EffectData> s_LoadedEffects;

        /// <summary>
        /// Uses the shared default queue, with no delay, no rotation, no life link and no hook, so
        /// the effect fires once and is never tied to an owner.
        /// </summary>
        public static void Fire(string effectName, Vector2 position, DrawLayerType drawLayer)
        {
            FireInternal(effectName, null, position, drawLayer, 0.0f, 0.0, new RestrictedActionQueueProxy(s_DefaultEffectActions), null, null);
        }

        public static void Fire(string effectName, Vector2 position, DrawLayerType drawLayer, float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink)
        {
            FireInternal(effectName, null, position, drawLayer, orientation, delay, aq, lifeLink, null);
        }

        /// <summary>
        /// followEntity must not be null, because its Position is read here before any lookup by
        /// id.
        /// </summary>
        public static void Fire(string effectName, Entity followEntity, DrawLayerType drawLayer, float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink)
        {
            FireInternal(effectName, followEntity, followEntity.Position, drawLayer, orientation, delay, aq, lifeLink, null);
        }

        public static void Fire(string effectName, Vector2 position, DrawLayerType drawLayer,
            float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink, DynamicSettingsHook hook)
		{
			FireInternal(effectName, null, position, drawLayer, orientation, delay, aq, lifeLink, hook);
		}
		
				/// <summary>
				/// followEntity must not be null, because its Position is read here as the fallback
				/// origin.
				/// </summary>
				public static void Fire(string effectName, Entity followEntity, DrawLayerType drawLayer,
            						float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink, DynamicSettingsHook hook)
		{
            FireInternal(effectName, followEntity, followEntity.Position, drawLayer, orientation, delay, aq, lifeLink, hook);
		}

        /// <summary>
        /// Persist overloads repeat the effect every TotalDuration seconds until the life link's
        /// owner is gone; with a null lifeLink it runs only once.
        /// </summary>
        public static void Persist(string effectName, Vector2 position, DrawLayerType drawLayer, float orientation,
            double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink)
        {
            PersistInternal(effectName, null, position, drawLayer, orientation, delay, aq, lifeLink, null);
        }

        public static void Persist(string effectName, Entity followEntity, DrawLayerType drawLayer, float orientation,
            double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink)
        {
            PersistInternal(effectName, followEntity, followEntity.Position, drawLayer, orientation, delay, aq, lifeLink, null);
        }

        public static void Persist(string effectName, Vector2 position, DrawLayerType drawLayer,
            float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink, DynamicSettingsHook hook)
        {
            PersistInternal(effectName, null, position, drawLayer, orientation, delay, aq, lifeLink, hook);
        }

        public static void Persist(string effectName, Entity followEntity, DrawLayerType drawLayer,
            float orientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink, DynamicSettingsHook hook)
        {
            PersistInternal(effectName, followEntity, followEntity.Position, drawLayer, orientation, delay, aq, lifeLink, hook);
        }

        /// <summary>
        /// The first request for a name loads it through the content manager and caches it, and
        /// later requests reuse that same instance.
        /// </summary>
        private static EffectData GetOrLoadEffect(string effectName)
        {
			using( new Profiler.TimedBlock( "Effect.GetOrLoadEffect" ) )
			{
				EffectData effect = null;
	            // Lazily cache the loaded effect data, since presumably we'll be firing these a lot
	            if (!s_LoadedEffects.ContainsKey(effectName))
	            {
					using( new Profiler.TimedBlock( "loading EffectData" ) )
					{
		                string content = GetAssetPathForEffect(effectName);
		                effect = SharedResources.Content.Load<EffectData>(content);
		                // Add throws if the name is already present, so this only runs after the
		                // ContainsKey check above.
		                s_LoadedEffects.Add(effectName, effect);
					}
	            }
	            else
	                effect = s_LoadedEffects[effectName];
				
				return effect;
			}
        }

        /// <summary>
        /// Throws on a name that is already cached, whether it was preloaded or loaded lazily, so
        /// each name can be preloaded at most once.
        /// </summary>
        public static void AddPreloadedEffect(string effectName)
        {
            string content = GetAssetPathForEffect(effectName);
            EffectData effect = SharedResources.Content.Load<EffectData>(content);
            s_LoadedEffects.Add(effectName, effect);
        }

        private static void PersistInternal(string effectName, Entity followEntity,
            Vector2 effectOrigin, DrawLayerType drawLayer,
            float effectOrientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink,
            DynamicSettingsHook hook)
        {
            // Guaranteeing that if followEntity is not necessarily null, we may reference the entity later
            uint followId = followEntity == null ? 0 : followEntity.Id;
            // Only ids are kept for the delayed callback, because the entities may die before it
            // runs and are looked up again then.
            uint lifeLinkId = lifeLink == null ? 0 : lifeLink.OwnerId;

            // Create the particles
            FireInternal(effectName, followEntity, effectOrigin, drawLayer, effectOrientation, delay, aq, lifeLink, hook);

            // Fire the effect again after a period of time has elapsed equal to the total duration
            // But there are compilcations: We'll need to look up the entity again since it (or its parent) may have died in the meantime.
            EffectData effect = GetOrLoadEffect(effectName);
            // The repeat is queued after TotalDuration, with no extra delay. Each later round does
            // pass delay again to FireInternal, so emitters start delay seconds into every cycle.
            aq.QFunc(delegate()
            {
                // Look up the entity we were previously following.
                // As per the comment above (where we set followId), followId could be 0.
                // Either this entity will exist, in which case we'll follow it in real time, or not, in which case we still persist the effect
                // At the same place we first started
                Entity followEnt = Entity.Find(followId);

                // Also, we need to ensure that the parent entity that this was persisted under actually hasn't died
                // Which means that we need to perform can't do weird things like call Attach below on a null ref.
                // The LifeLink class conveniently gives us this information!
                // If lifeLink is not null, alright fine, this object's parent still exists and we can start a new sub-effect.
                LifeLink newLifeLink = LifeLink.FromId(lifeLinkId);
                // A null link means the owner is gone, and this is the only thing that stops the
                // repeat chain. Without a life link the effect fires just once.
                if (newLifeLink != null)
                {
                    // IMPORTANT: PersistInternal is a recursive function! But it's okay, since eventually the repetition
                    // stops when lifeLink is null.
                    PersistInternal(effectName, followEnt, effectOrigin, drawLayer, effectOrientation, delay, aq, newLifeLink, hook);
                }
                
            }, effect.TotalDuration);
        }

        /// <summary>
        /// For each emitter it creates an entity now, then queues the setup, position syncing and
        /// kill at times measured from delay plus that emitter's StartDelay.
        /// </summary>
        private static void FireInternal(string effectName, Entity followEntity,
            Vector2 effectOrigin, DrawLayerType drawLayer,
            float effectOrientation, double delay, RestrictedActionQueueProxy aq, LifeLink lifeLink, DynamicSettingsHook hook)
        {
			using( new Profiler.TimedBlock( "Effect.FireInternal" ) )
			{
	            EffectData effectData = GetOrLoadEffect(effectName);

	            // Cool. Now we can create the particles
	            foreach (EmitterData emitterData in effectData.Emitters)
	            {
	                // Now, generate a new entity id for the particle emitter, since we don't want to have to hold onto a reference
	                // forever
	                uint emitterId = Entity.Create().Id;

	                // If we should be persisted on the lifelink, make sure we're attached to the LifeLink's owner
	                if (lifeLink != null)
	                {
	                    // Attaching the link right away makes the emitter a child of the owner, so
	                    // killing the owner kills it before its queued setup runs.
	                    var emitterEnt = Entity.Find(emitterId);
	                    emitterEnt.Attach(new LifeLink(lifeLink.OwnerId));
	                }

	                // Stash the follow-id and whether we're using it on the stack
	                // since we're using the lambda capture patterns (similar to block closures)
	                uint followId = followEntity != null ? followEntity.Id : 0;

	                // Captures ids, not references, and everything inside this delegate runs later
	                // on the queue, when these entities may no longer exist.
	                aq.QFunc(delegate()
	                {
						using( new Profiler.TimedBlock( "Effect.FireInternal.Anon" ) )
						{
		                    // We can't ever dereference entity ids, because once the entity is dead, id generation is undefined! ;)
		                    var emitterEnt = Entity.Find(emitterId);
		                    // The emitter may already have been killed, for example through its
		                    // life link, so setup is skipped.
		                    if( emitterEnt == null )
		                        return;

		                    // Populate the settings
		                    ParticleSettings settings = new ParticleSettings();
		                    settings.lifetime = (float)emitterData.Duration;
		                    settings.textureName = emitterData.DiffuseTexture;
		                    settings.gradientTextureName = emitterData.GradientTexture;
		                    settings.maxParticles = emitterData.MaximumParticles;
		                    settings.perParticleLifetime = TimeSpan.FromSeconds(emitterData.Lifetime);

		                    // See note in ParticleSettings enumerating Range parameters if the below doesn't quite make sense
		                    settings.minHorizontalVelocity = emitterData.MinStartVelocityX;
		                    settings.maxHorizontalVelocity = emitterData.MaxStartVelocityX;
		                    settings.minVerticalVelocity = emitterData.MinStartVelocityY;
		                    settings.maxVerticalVelocity = emitterData.MaxStartVelocityY;
		                    settings.velocityScale = emitterData.VelocityScale;
		                    settings.gravity = new Vector2(emitterData.GravityX, emitterData.GravityY);
		                    settings.endVelocity = emitterData.EndVelocity;
		                    settings.minColor = emitterData.MinColor;
		                    settings.maxColor = emitterData.MaxColor;
		                    settings.minRotateSpeed = emitterData.MinRotateSpeed;
		                    settings.maxRotateSpeed = emitterData.MaxRotateSpeed;
		                    settings.minStartSize = emitterData.MinStartSize;
		                    settings.maxStartSize = emitterData.MaxStartSize;
		                    settings.minEndSize = emitterData.MinEndSize;
		                    settings.maxEndSize = emitterData.MaxEndSize;

		                    // Blending!
		                    settings.blendState = new BlendState();
		                    settings.blendState.ColorSourceBlend = emitterData.SourceBlend;
		                    settings.blendState.ColorDestinationBlend = emitterData.DestinationBlend;
		                    // The alpha channel always uses standard source-over blending, and
		                    // only the color blend comes from the effect data.
		                    settings.blendState.AlphaSourceBlend = Blend.SourceAlpha;
		                    settings.blendState.AlphaDestinationBlend = Blend.InverseSourceAlpha;

		                    // Wow! We've successfully populated the settings. Now make it possible to modify these settings at runtime.
		                    // Note that the invariant is that this hook should never cause the emitter to "explode" (i.e. produce extreme amounts of
		                    // particles in a mass surge) and that it should never cause the emitter to become instantly dead.
		                    if (hook != null)
		                        hook.Invoke(emitterData.Name, settings);

		                    // Now, we have all of the settings. Let's (lovingly) craft this new emitter
		                    emitterEnt.Rotation = effectOrientation;
		                    // Settings are copied into the emitter here, so the hook above must
		                    // run first for its changes to take effect.
		                    emitterEnt.Attach(new Emitter(drawLayer, settings));
		                    emitterEnt.ParticleEmitter.EmissionRate = emitterData.EmissionRate;

		                    // OK, now that we've done that, we need to see if we have to follow another object.
		                    Entity followEnt = Entity.Find(followId);
		                    // If the followed entity has died, the emitter falls back to the
		                    // original origin plus the offset.
		                    if( followEnt != null )
		                        emitterEnt.Position = emitterData.Offset + followEnt.Position;
		                    else
		                        emitterEnt.Position = emitterData.Offset + effectOrigin;
		                }
	                }, delay + emitterData.StartDelay);

	                // If we have to follow something, then mangate the position
	                if (followId != 0)
	                {
	                    // Syncing runs only for the emitter's Duration, so particles still alive
	                    // after that no longer follow the entity.
	                    aq.QAction(new Control.SyncPosition(followId, emitterId, emitterData.Offset), delay + emitterData.StartDelay, emitterData.Duration);
	                }

	                // Lastly, now kill off the emitter this created after the duration has elapsed
	                aq.QKill(emitterId, delay + emitterData.StartDelay + emitterData.Duration + emitterData.Lifetime);
	            }
			}
        }


        /// <summary>
        /// Called once per emitter with the emitter's name, after the settings are filled in and
        /// before the emitter is built.
        /// </summary>
        public delegate void DynamicSettingsHook(string emitterName, ParticleSettings settings);

        public static string GetAssetPathForEffect(String effectName)
        {
            return "ParticleEffects/" + effectName;
        }

        public static string GetRelativeFilePathForEffect(String effectName)
        {
            return "../../../../DaldeDex/Content/ParticleEffects/" + effectName + ".xml";
        }
    }

}
