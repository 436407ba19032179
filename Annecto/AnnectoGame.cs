using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Graphics.Particles;

namespace Annecto
{
    /// <summary>
    /// The game: owns the graphics and audio subsystems, starts the state stack at the loading
    /// screen and runs every part once a frame.
    /// </summary>
    public class AnnectoGame : Game
    {
        public static AnnectoGame TheGame;
        /// <summary>
        /// Held around drawing and around each asset the loading worker reads.
        /// </summary>
        public static readonly object GraphicsLock = new object();

        public DaldeDex.Graphics.Graphics Graphics;
        public DaldeDex.Audio.Audio Audio;
        private Background m_Background;

        public AnnectoGame()
        {
            TheGame = this;
            Content = new PreloadedContentManager(Services, "Content");
            // Creates the GraphicsDeviceManager, so it must happen here.
            Graphics = new DaldeDex.Graphics.Graphics(this, "Content", "Textures/Blocks/Fail");
            Audio = new DaldeDex.Audio.Audio(this);
        }

        protected override void LoadContent()
        {
            Graphics.Init();
            SharedResources.Init(Content, GraphicsDevice);
            Profiler.InitResources(GraphicsDevice, Content);
            Gameplay.Init();
            SpellManager.Load();
            LevelManager.Load();

            m_Background = new Background();
            m_Background.Init();
            GameState.Push<LoadingState>();
        }

        protected override void UnloadContent()
        {
            GameState.Clear();
            m_Background.ShutDown();
            SharedResources.ShutDown();
            Graphics.ShutDown();
            Gameplay.ShutDown();
        }

        protected override void Update(GameTime gameTime)
        {
            // Input is read first, so the states see this frame's presses.
            Gameplay.Update(gameTime);
            GameState.Run(gameTime);
            Effect.UpdateSystem(gameTime);
            Graphics.Update(gameTime);
            m_Background.Update(gameTime);
            Audio.Update(gameTime);

            // Developer screens.
            if (Gameplay.IsTriggered(Keys.F1))
                DebugMenus.PushRoot();
            if (Gameplay.IsTriggered(Keys.F2))
                GameState.Push<GaldalinState>();

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // MonoGame runs the worker's graphics calls on this thread between frames, so a frame
            // that finds the lock taken is skipped rather than waited for.
            if (Monitor.TryEnter(GraphicsLock))
            {
                try
                {
                    Graphics.Draw();
                }
                finally
                {
                    Monitor.Exit(GraphicsLock);
                }
            }
            Profiler.FlushAndDraw(GraphicsDevice, gameTime);
            base.Draw(gameTime);
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (var game = new AnnectoGame())
                game.Run();
        }
    }
}
