/*
 * Shows a loading screen while a background thread pulls every listed effect, font, texture, song,
 * sound and particle effect into the content cache. Init builds a black backdrop and a loading
 * animation, then starts the worker. Update polls the worker each frame and pops this state once
 * it has finished. ShutDown then reads each asset back from the content manager with its real
 * type, registers it with the graphics, particle and audio systems, removes both entities and
 * pushes the splash screens. The worker only warms the cache; nothing is usable by name until
 * ShutDown's registration pass has run.
 */
using System;
using Microsoft.Xna.Framework;
using DaldeDex;
using System.Threading;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using System.IO;



namespace Annecto
{
	class LoadingState : GameState
	{
        #region Preloading
        /// <summary>
        /// Shader assets loaded first by the worker and later registered with the graphics system
        /// under these same paths as keys.
        /// </summary>
        private static readonly string[] preloadEffects = new string[]
        { 
            "Effects/BasicEffect",
            "Effects/CrepuscularGen",
            "Effects/CrepuscularProc",
            "Effects/GlobalLighting",
            "Effects/GlowEffect",
            "Effects/GlowProcess",
            "Effects/LightEffect",
            "Effects/NormalEffect",
            "Effects/ParticleEffect",
            "Effects/StarEffect",
        };

        /// <summary>
        /// Texture paths, each registered under its own path as the lookup key, so other code has
        /// to ask for a texture by exactly this string, spaces included.
        /// </summary>
        private static readonly string[] preloadTextures = new string[]
        {
            "Textures/Animations/butterfly",
            "Textures/Animations/scroll",
            "Textures/Animations/spider",
            "Textures/Background/Backgroundish",
            "Textures/Background/Cloud1",
            "Textures/Background/Cloud2",
            "Textures/Background/Foreground",
            "Textures/Background/StarNoise",
            "Textures/Background/Stars",
            "Textures/Background/StarsGlow",
            "Textures/Background/StarSky",
            "Textures/Blocks/Cursed",
            "Textures/Blocks/diag2 diffuse",
            "Textures/Blocks/diag2 normal",
            "Textures/Blocks/diag2 glow",
            "Textures/Blocks/diag3 diffuse",
            "Textures/Blocks/diag3 normal",
            "Textures/Blocks/diag3 glow",
            "Textures/Blocks/diag4 diffuse",
            "Textures/Blocks/diag4 normal",
            "Textures/Blocks/diag4 glow",
            "Textures/Blocks/doom",
            "Textures/Blocks/doomglow",
            "Textures/Blocks/Fail",
            "Textures/Blocks/Glow map1",
            "Textures/Blocks/Glow map2",
            "Textures/Blocks/Glow map3",
            "Textures/Blocks/Glow map4",
            "Textures/Blocks/iced",
            "Textures/Blocks/none diffuse",
            "Textures/Blocks/none normal",
            "Textures/Blocks/ortho2 diffuse",
            "Textures/Blocks/ortho2 normal",
            "Textures/Blocks/ortho2 glow",
            "Textures/Blocks/ortho3 diffuse",
            "Textures/Blocks/ortho3 normal",
            "Textures/Blocks/ortho3 glow",
            "Textures/Blocks/ortho4 diffuse",
            "Textures/Blocks/ortho4 normal",
            "Textures/Blocks/ortho4 glow",
            "Textures/Blocks/shield",
            "Textures/Blocks/vert diffuse",
            "Textures/Blocks/vert normal",
            "Textures/Blocks/vert glow",
            "Textures/Credits/NewCredits1",
            "Textures/Credits/NewCredits2",
            "Textures/Credits/NewCredits3",
            "Textures/Credits/NewCredits4",
            "Textures/Credits/NewCredits5",
            "Textures/Credits/NewCredits6",
            "Textures/Credits/NewCredits7",
            "Textures/Misc/arrow",
            "Textures/Misc/arrowglowmap",
            "Textures/Misc/line_circle",
            "Textures/Misc/line_hard",
            "Textures/Misc/rounded_rectangle",
            "Textures/Misc/ScreenOutline",
            "Textures/Misc/soft_circle",
            "Textures/Misc/square_outline",
            "Textures/Misc/white",
            "Textures/Misc/White1x1",
            "Textures/Misc/transparent",
            "Textures/Particles/DefaultParticle",
            "Textures/Particles/Glint",
            "Textures/Particles/ParticleBlock1Alpha",
            "Textures/Particles/ParticleBlock2Alpha",
            "Textures/Particles/ParticleBubbleAlpha",
            "Textures/Particles/ParticleBubbleGray",
            "Textures/Particles/ParticleFire",
            "Textures/Particles/ParticleFireworkAlpha",
            "Textures/Particles/ParticleSmoke",
            "Textures/Particles/ParticleStarAdd",
            "Textures/Particles/ParticleStarInv",
            "Textures/Particles/ParticleVertical0",
            "Textures/Particles/Combos/x2",
            "Textures/Particles/Combos/x3",
            "Textures/Particles/Combos/x4",
            "Textures/Particles/Combos/x5",
            "Textures/Particles/Combos/x6",
            "Textures/Particles/Combos/x7",
            "Textures/Particles/Combos/x8",
            "Textures/Particles/Combos/x9",
            "Textures/Particles/Gradients/ComboFadeIn",
            "Textures/Particles/Gradients/DefaultGradient",
            "Textures/Particles/Gradients/FadeInFadeOut",
            "Textures/Particles/Gradients/Magical",
            "Textures/Particles/Gradients/Rainbow",
            "Textures/Spells/acid",
            "Textures/Spells/antidote",
            "Textures/Spells/BrewSpellBook",
            "Textures/Spells/CureSpellBook",
            "Textures/Spells/disease",
            "Textures/Spells/DiseaseSpellBook",
            "Textures/Spells/doom",
            "Textures/Spells/DoomSpellBook",
            "Textures/Spells/flame",
            "Textures/Spells/FlameSpellBook",
            "Textures/Spells/frost",
            "Textures/Spells/FrostSpellbook",
            "Textures/Spells/shield",
            "Textures/Spells/ShieldSpellBook",
            "Textures/Spells/unknown",
            "Textures/Spells/WishSpellbook",
            "Textures/Splash/TeamLogo",
            "Textures/Splash/TeamLogoGlow",
            "Textures/Spells/transform",
            "Textures/UI/BracketMainMenu",
            "Textures/UI/BracketSmallMenu",
            "Textures/UI/CastSpell",
            "Textures/UI/ConfirmQuit",
            "Textures/UI/Credits",
            "Textures/UI/HighScores",
            "Textures/UI/HighScoresNewBar",
            "Textures/UI/InGameControls",
            "Textures/UI/LevelUp",
            "Textures/UI/MainMenu",
            "Textures/UI/NewHighScore",
            "Textures/UI/options",
            "Textures/UI/pausemenu",
            "Textures/UI/ScreenRectInstructions",
            "Textures/UI/spellbook",
            "Textures/UI/StatusPanel",
            "Textures/UI/transform 1glow",
            "Textures/UI/transform 2glow",
            "Textures/UI/transform 3glow",
            "Textures/UI/transform 4glow",
            "Textures/UI/transform",
            "Textures/UI/transform_flipped",
            "Textures/Tutorial/lesson_spells_0",
            "Textures/Tutorial/lesson_spells_1",
            "Textures/Tutorial/lesson_spells_2",
            "Textures/Tutorial/lesson_spells_3",
            "Textures/Tutorial/lesson_spells_4",
            "Textures/Tutorial/lesson_spells_5",
            "Textures/Tutorial/lesson_spells_press_y",
            "Textures/Tutorial/lesson_curse_general_0",
            "Textures/Tutorial/lesson_curse_general_1",
            "Textures/Tutorial/lesson_refer_spellbook",
            "Textures/Tutorial/tutorial_skip",
            "Textures/Tutorial/tutorial_step_0",
            "Textures/Tutorial/tutorial_step_1",
            "Textures/Tutorial/tutorial_step_2",
            "Textures/Tutorial/tutorial_step_3",
            "Textures/Tutorial/tutorial_step_4",
            "Textures/Tutorial/tutorial_step_5",
            "Textures/Tutorial/tutorial_step_6",
            "Textures/Tutorial/tutorial_step_7",
            "Textures/Tutorial/tutorial_step_8",
            "Textures/Tutorial/tutorial_step_9",
            "Textures/Tutorial/tutorial_step_10",
            "Textures/Tutorial/tutorial_step_11",
            "Textures/Tutorial/tutorial_step_12",
            "Textures/Cursor glow",
            "Textures/Cursor",
            "Textures/DefaultGlowMap",
            "Textures/DefaultLightMap",
            "Textures/DefaultNormalMap"
        };

        /// <summary>
        /// Sprite fonts, loaded by the worker right after the effects and before the textures.
        /// </summary>
        private static readonly string[] preloadFonts = new string[]
        {
            "SpriteFonts/Pescadero",
            "SpriteFonts/RuneFont"
        };

        /// <summary>
        /// Background music handed to the audio system in one batch; only MagicHour is added to the
        /// playlist after loading.
        /// </summary>
        private static readonly string[] preloadSongs = new string[]
        {
            "Audio/BGM/MagicHour",
            // The songs GaldalinState cycles through.
            "Audio/BGM/BGM0",
            "Audio/BGM/BGM1",
            "Audio/BGM/BGM2",
            "Audio/BGM/BGM3",
            "Audio/BGM/FailSong",
            "Audio/BGM/MainMenuSong"
        };

        /// <summary>
        /// Sound effect paths whose positions pair one to one with preloadSoundVolumes, so
        /// inserting or reordering an entry here shifts every volume after it.
        /// </summary>
        private static readonly string[] preloadSounds = new string[]
        {
            "Audio/SFX/BlockLand",
            "Audio/SFX/BlockNoRotate0",
            "Audio/SFX/BlockNoRotate1",
            "Audio/SFX/BlockRotate",
            "Audio/SFX/CastCurseDoom",
            "Audio/SFX/CastCurseFrost",
            "Audio/SFX/CastCursePoison",
            "Audio/SFX/CursorCanMove",
            "Audio/SFX/CursorCannotMove",
            "Audio/SFX/CycleAppreciation",
            "Audio/SFX/CycleComplete",
            "Audio/SFX/DoomCountdown",
            "Audio/SFX/FrostSpread",
            "Audio/SFX/GameOver",
            "Audio/SFX/LevelUp",
            "Audio/SFX/MenuBack",
            "Audio/SFX/MenuOptionCannotSelect",
            "Audio/SFX/MenuOptionCanSelect",
            "Audio/SFX/MenuOptionHighlight",
            "Audio/SFX/PoisonSpread",
            "Audio/SFX/ScoreIncrease",
            "Audio/SFX/SpellBookClose",
            "Audio/SFX/SpellBookOpen",
            "Audio/SFX/SpellBookPageTurn",
            "Audio/SFX/SpellFound",
            "Audio/SFX/SpellUse",
            "Audio/SFX/TimeLow",
            "Audio/SFX/Whoosh",
            "Audio/SFX/CastFlame",
            "Audio/SFX/CastCure",
            "Audio/SFX/CastAcid",
            "Audio/SFX/QuitPause"
        };

        /// <summary>
        /// Per-sound volumes matched to preloadSounds by index, 32 entries each. For example, index
        /// 3 gives BlockRotate 1.0, index 7 gives CursorCanMove 0.025 and index 28 gives CastFlame
        /// 0.7. This array must never be longer than preloadSounds, or the volume loop in
        /// AddToAssetLists indexes past the end.
        /// </summary>
        private static readonly float[] preloadSoundVolumes = new float[]
        {
            0.2f,
            0.2f,
            0.2f,
            1.0f,
            0.2f,
            0.2f,
            0.2f,
            0.025f,
            0.1f,
            0.2f,
            1.0f,
            0.8f,
            0.1f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.03f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.2f,
            0.7f,
            0.2f,
            0.2f,
            0.2f,
        };

        /// <summary>
        /// Particle effect names rather than paths; the worker turns each into an asset path with
        /// Effect.GetAssetPathForEffect, while registration passes the bare name to
        /// Effect.AddPreloadedEffect.
        /// </summary>
        private static readonly string[] preloadParticleEffects = new string[]
        {
            "Credits",
            "NewHighScore",
            "LevelTransition",
            "DoomCountDown",
            "Wish",
            "CycleRewardCombo",
            "CycleRewardSpell",
            "CycleRewardPuny",
            "CycleRewardMassive"
        }; 
        #endregion

        /// <summary>
        /// Entity ids kept so ShutDown can kill the backdrop and animation it created in Init.
        /// </summary>
        private uint m_Background;
		private uint m_AnimEntityId;

		/// <summary>
		/// Set when the worker starts and reset when it finishes.
		/// </summary>
		DateTime m_StartTime;
		/// <summary>
		/// Background thread created and started in Init, polled with Join in Update.
		/// </summary>
		Thread m_Worker;

		protected override void Init()
		{
            // Loads the assembly that holds XmlWriter, identified by its full name, on the main
            // thread before the worker begins.
            System.Reflection.Assembly.Load(typeof(XmlWriter).Assembly.FullName);

			// Full-screen backdrop: a white diffuse and glow map tinted black, scaled 20 times so
			// it covers the view, drawn on the HUD layer behind the animation.
			Entity backGround = Entity.Create();
			backGround.Attach(new Drawable(DaldeDex.Graphics.Graphics.DrawLayerType.HUDLayer));
			backGround.Drawable.ModulationColor = Microsoft.Xna.Framework.Color.Black;
			backGround.Drawable.Alpha = 1;
			backGround.Drawable.EmitGodRays = true;
			backGround.Drawable.IsGlowMapped = true;
			backGround.Drawable.IsDiffuseMapped = true;
			backGround.Drawable.IsNormalMapped = false;
			backGround.Drawable.IsLit = false;
			backGround.Drawable.GlowMapName = "Textures/Misc/white";
			backGround.Drawable.DiffuseMapName = "Textures/Misc/white";
			backGround.Drawable.CrepuscularMapName = "Textures/Misc/white";
			backGround.Drawable.CrepuscularAttenuation = 0;
			backGround.Drawable.GlowCoefficient = 0.0f;
			// 0.998 puts the backdrop just below the animation entity's 0.999 in the same layer.
			backGround.Drawable.ZOrder = 0.998f;
			backGround.Scale = new Microsoft.Xna.Framework.Vector2(20, 20);
			m_Background = backGround.Id;

			Entity animEntity = Entity.Create();
			animEntity.Attach(new Drawable(DaldeDex.Graphics.Graphics.DrawLayerType.HUDLayer));
			animEntity.Drawable.IsGlowMapped = false;
			animEntity.Drawable.IsNormalMapped = false;
			animEntity.Drawable.IsLit = false;
			animEntity.Drawable.EmitGodRays = false;
            animEntity.Drawable.ZOrder = 0.999f;
			// The loading animation texture is not in preloadTextures; it is loaded here on the
			// main thread through CreateAnimation, so it can play while the worker runs.
			animEntity.Drawable.AnimationID = AnnectoGame.TheGame.Graphics.CreateAnimation("Textures/Animations/LoadingAnim", 4, 4, 15, 1);
			animEntity.Position = new Microsoft.Xna.Framework.Vector2(-1.6f, 1.6f);
			animEntity.Scale = Microsoft.Xna.Framework.Vector2.One * 1.0f;
			m_AnimEntityId = animEntity.Id;

			// Loads every listed asset as Object only to fill the content manager's cache; the
			// typed loads in AddToAssetLists then receive these cached instances instead of
			// reading the files again.
			m_Worker = new Thread(
				delegate()
				{
                    foreach (string effectName in preloadEffects)
                    {
                        // Each single load takes AnnectoGame.GraphicsLock and releases it before
                        // the next one, so code elsewhere that takes the same lock only waits for
                        // one asset at a time rather than for the whole list.
                        lock (AnnectoGame.GraphicsLock)
                        {
                            AnnectoGame.TheGame.Content.Load<Object>(effectName);
                        }
                    }

                     // Fonts come after effects and before textures; this is the order of the
                     // loops, not a dependency the loads declare.
                     foreach (string fontName in preloadFonts)
                    {
                        lock (AnnectoGame.GraphicsLock)
                        {
                            AnnectoGame.TheGame.Content.Load<Object>(fontName);
                        }
                    }

                     foreach (string textureName in preloadTextures)
                     {
                         lock (AnnectoGame.GraphicsLock)
                         {
                             AnnectoGame.TheGame.Content.Load<Object>(textureName);
                         }
                     }

                     foreach (string songName in preloadSongs)
                     {
                         lock (AnnectoGame.GraphicsLock)
                         {
                             AnnectoGame.TheGame.Content.Load<Object>(songName);
                         }
                     }

                     foreach (string soundName in preloadSounds)
                     {
                         lock (AnnectoGame.GraphicsLock)
                         {
                             AnnectoGame.TheGame.Content.Load<Object>(soundName);
                         }
                     }

                     foreach (string effectName in preloadParticleEffects)
                     {
                         lock (AnnectoGame.GraphicsLock)
                         {
                             // Particle effects are cached under the path produced from the effect
                             // name, which must match the path Effect.AddPreloadedEffect resolves
                             // later for the cached copy to be reused.
                             AnnectoGame.TheGame.Content.Load<Object>(Effect.GetAssetPathForEffect(effectName));
                         }
                     }

                    // The tutorial board is cached with no lock taken and is never passed to
                    // AddToAssetLists.
                    AnnectoGame.TheGame.Content.Load<Object>("Boards/tutorial_bigcycle");

				});

			// The clock starts just before the thread, so it includes only the worker's time, not
			// the entity setup above.
			m_StartTime = DateTime.Now;
			m_Worker.Start();
		}

        /// <summary>
        /// Second pass over the same lists, run from ShutDown on the main thread. Each Content.Load
        /// here asks for the real type, such as Effect, SpriteFont or Texture2D, and the result is
        /// registered under its path. It depends on the worker having finished so every load is
        /// answered from the cache; Update ensures this by popping only after Join succeeds.
        /// </summary>
        private void AddToAssetLists()
        {
            AnnectoGame theGame = AnnectoGame.TheGame;

            foreach (string effectName in preloadEffects)
            {
                theGame.Graphics.AddEffect(effectName, theGame.Content.Load<Microsoft.Xna.Framework.Graphics.Effect>(effectName));
            }

          
            
            
            foreach (string fontName in preloadFonts)
            {
                theGame.Graphics.AddFont(fontName, theGame.Content.Load<Microsoft.Xna.Framework.Graphics.SpriteFont>(fontName));
            }
            

            foreach (string textureName in preloadTextures)
            {
                theGame.Graphics.AddTexture(textureName, theGame.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(textureName));
            }

            foreach (string effectName in preloadParticleEffects)
            {
                // Only the bare name is passed; the preloaded asset is found through Effect's own
                // path mapping.
                Effect.AddPreloadedEffect(effectName);
            }

            // Songs and sounds are loaded by the audio system from the path arrays, so they must
            // be registered before the volume loop below addresses them by path.
            theGame.Audio.LoadSongs(preloadSongs);
            theGame.Audio.LoadSounds(preloadSounds);

            // Queues only the first song; the songs GaldalinState cycles through are loaded but
            // not added to the playlist here.
            theGame.Audio.AddSongToPlayList("Audio/BGM/MagicHour");

            // Runs over the volume array's length, not the sound array's, and pairs
            // preloadSounds[si] with preloadSoundVolumes[si].
            for (int si = 0; si < preloadSoundVolumes.Length; ++si)
            {
                theGame.Audio.SetSoundVolume(preloadSounds[si], preloadSoundVolumes[si]);
            }

            

        }

        protected override void Wake()
        {
           
        }

		/// <summary>
		/// Join(8) blocks the game loop for at most 8 ms a frame, keeping the animation running. It
		/// returns true only once the worker has ended, and from then on every call returns true
		/// immediately.
		/// </summary>
		protected override void Update(GameTime gameTime)
		{

			if (m_Worker.Join(8))
			{
				// Resets the start time at the moment the worker is seen to be done.
				m_StartTime = DateTime.Now;

				// Pops this state once loading is complete.
				GameState.Pop();
			}
		}

        protected override void Sleep()
        {
            
        }

		/// <summary>
		/// The order matters: assets are registered before the loading entities are killed and
		/// before SplashScreens is pushed, so the next state can already look up textures, fonts
		/// and sounds by path.
		/// </summary>
		protected override void ShutDown()
		{
            AddToAssetLists();

			Entity.Kill(m_AnimEntityId);
			Entity.Kill(m_Background);
			GameState.Push<SplashScreens>();
		}

        public override string GetProfilingName()
        {
            return "LoadingState";
        }

        /// <summary>
        /// Returns false, so this state is excluded from spike recording.
        /// </summary>
        public override bool RecordProfilingSpikes()
        {
            return false;
        }
    }
}
