/*
 * Sets up a sandbox state that shows one animated entity and maps keyboard input straight onto
 * engine settings: full screen, background music, and the position and scale of the rendered game
 * area. Init creates the entity list and then calls Wake, which creates the entity and records its
 * id in m_Entities. Sleep and ShutDown kill every id in that list. Each key is checked on its own
 * in Update, so several can act in the same frame.
 */
using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System;


namespace Annecto
{
    class GaldalinState : GameState
    {        
        private double counter;
        private const float DISPLACEMENT = .1f;
        private const int NUM_SONGS = 6;
        /// <summary>
        /// Shared by the Enter and Right Shift handlers, so both keys advance the same song cycle.
        /// </summary>
        private uint songIndex;
        string[] songs = { "Audio/BGM/BGM0",
                             "Audio/BGM/BGM1", 
                             "Audio/BGM/BGM2", 
                             "Audio/BGM/BGM3", 
                             "Audio/BGM/FailSong", 
                             "Audio/BGM/MainMenuSong" };
        string[] sounds = { "Audio/SFX/CastCurseDoom", 
                            "Audio/SFX/CursorCanMove", 
                            "Audio/SFX/CursorCannotMove", 
                            "Audio/SFX/CycleComplete"
                          };
        private Random rand;

        /// <summary>
        /// Ids of entities created by Wake, kept so Sleep can kill them.
        /// </summary>
        private List<uint> m_Entities;

        protected override void Init()
        {
            // The list must exist before Wake runs, because Wake adds the new entity's id to it.
            m_Entities = new List<uint>();
           
            Wake();

            rand = new Random();
        }

        protected override void Wake()
        {
            counter = 0;

            Entity animTest = Entity.Create();
            m_Entities.Add(animTest.Id);

            animTest.Attach(new Drawable());
            // The returned id is what links the Drawable to this animation.
            uint animation = AnnectoGame.TheGame.Graphics.CreateAnimation("Textures/Misc/AnimTest", 4, 4, 16, 16000.0);
            animTest.Drawable.AnimationID = animation;      
        }

        protected override void Update(GameTime gameTime)
        {            
            counter += .01;

            if(Gameplay.IsTriggered(Keys.Escape))
            {
                GameState.Pop();
            }

            if (Gameplay.IsTriggered(Keys.LeftShift))
            {
                AnnectoGame.TheGame.Graphics.IsFullScreen = !AnnectoGame.TheGame.Graphics.IsFullScreen;
            }
            if (Gameplay.IsTriggered(Keys.Enter))
            {
                // The pre-increment means the first press plays songs[1], not songs[0]. songIndex
                // is unsigned, so the modulo stays in range 0..5 even on wraparound.
                AnnectoGame.TheGame.Audio.PlaySong(songs[++songIndex % NUM_SONGS]);
            }
            if (Gameplay.IsTriggered(Keys.RightShift))
            {
                // Steps through songs exactly as Enter does, but passes false as PlaySong's second
                // argument.
                AnnectoGame.TheGame.Audio.PlaySong(songs[++songIndex % NUM_SONGS], false);
            }


            // Move the game area in screen space
            if (Keyboard.GetState().IsKeyDown(Keys.Up))
            {
                // These checks use Keyboard.GetState().IsKeyDown rather than Gameplay.IsTriggered,
                // so a held arrow key keeps moving the offset by one unit on every Update; Up
                // subtracts from Y and Down adds to it.
                Vector2 v = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = new Vector2(v.X, v.Y - 1);
            }
            if (Keyboard.GetState().IsKeyDown(Keys.Down))
            {
                Vector2 v = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = new Vector2(v.X, v.Y + 1);
            }
            if (Keyboard.GetState().IsKeyDown(Keys.Left))
            {
                Vector2 v = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = new Vector2(v.X - 1, v.Y);
            }
            if (Keyboard.GetState().IsKeyDown(Keys.Right))
            {
                Vector2 v = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = new Vector2(v.X + 1, v.Y);
            }
            if (Gameplay.IsTriggered(Keys.O))
            {
                // O and P go through Gameplay.IsTriggered, so each press changes the scale by
                // 0.01; for example, three presses of O from 1.0 give 1.03.
                AnnectoGame.TheGame.Graphics.RenderToScale += 0.01f;
            }
            if (Gameplay.IsTriggered(Keys.P))
            {
                AnnectoGame.TheGame.Graphics.RenderToScale -= 0.01f;
            }                                              
        }
                
        protected override void Sleep()
        {
            for (int i = 0; i < m_Entities.Count; i++)
            {
                // Kills by id, so the Entity objects themselves need not be kept.
                DaldeDex.Entity.Kill(m_Entities[i]);
            }
        }

        protected override void ShutDown()
        {
            // Shutting down reuses Sleep, so the same entity ids are killed either way.
            Sleep();
        }

        public override string GetProfilingName()
        {
            return "GaldalinState";
        }
    }
}
