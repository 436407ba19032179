using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Annecto;
using DaldeDex;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Annecto.Tests
{
    /// <summary>
    /// The real game, run frame by frame on one thread of its own (SDL and GL belong to the thread
    /// that made them). Without a display SDL draws offscreen. Saves go to a fresh folder.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        readonly BlockingCollection<System.Action> m_Work = new BlockingCollection<System.Action>();
        readonly Thread m_Thread;
        static readonly List<Keys> s_Keys = (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // What MonoGame's own run loop does between frames: the graphics work other threads wait on.
        static readonly MethodInfo s_RunQueuedWork = typeof(Microsoft.Xna.Framework.Game).Assembly
            .GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

        public AnnectoGame Game { get; private set; }
        public string SaveFolder { get; } = Path.Combine(Path.GetTempPath(), "annecto-tests-" + Guid.NewGuid());

        public GameHost()
        {
            Environment.SetEnvironmentVariable("ANNECTO_STORAGE_DIR", SaveFolder);
            m_Thread = new Thread(() => { foreach (var work in m_Work.GetConsumingEnumerable()) work(); });
            m_Thread.Start();
            Run(() => { Game = new AnnectoGame(); Game.RunOneFrame(); });
            Until(() => GameState.Active() is PressStartState, 3000);
            MusicAtTitle = Get(() => Microsoft.Xna.Framework.Media.MediaPlayer.State);
        }

        /// <summary>What the music was doing when "Press Start" came up.</summary>
        public Microsoft.Xna.Framework.Media.MediaState MusicAtTitle { get; private set; }

        /// <summary>Runs on the game's thread and hands back what it throws.</summary>
        public void Run(System.Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                m_Work.Add(() => { try { action(); } catch (Exception e) { error = e; } done.Set(); });
                done.Wait();
            }
            if (error != null) throw new Exception("on the game thread", error);
        }

        static readonly MethodInfo s_Update = typeof(Microsoft.Xna.Framework.Game).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo s_Draw = typeof(Microsoft.Xna.Framework.Game).GetMethod("Draw", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly TimeSpan FRAME = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
        const int SPEED_UP = 8, DRAW_EVERY = 60;
        TimeSpan m_Time;
        readonly System.Diagnostics.Stopwatch m_Clock = new System.Diagnostics.Stopwatch();
        int m_Frame;

        /// <summary>
        /// One frame of the game's own Update, a sixtieth of a second long, with what MonoGame's
        /// loop does around it; the frame is drawn once a second, as drawing is slow here. The game
        /// runs up to eight times faster than the clock, no more: sounds play in real time and
        /// only so many may play at once.
        /// </summary>
        void Step()
        {
            m_Clock.Start();
            m_Time += FRAME;
            var gameTime = new Microsoft.Xna.Framework.GameTime(m_Time, FRAME);
            Microsoft.Xna.Framework.FrameworkDispatcher.Update();   // recycles finished sounds
            s_Update.Invoke(Game, new object[] { gameTime });
            if (++m_Frame % DRAW_EVERY == 0)
                s_Draw.Invoke(Game, new object[] { gameTime });
            s_RunQueuedWork.Invoke(null, null);
            var ahead = TimeSpan.FromTicks((m_Time.Ticks - m_Clock.Elapsed.Ticks * SPEED_UP) / SPEED_UP);
            if (ahead > TimeSpan.Zero)
                Thread.Sleep(ahead);
        }

        public T Get<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => result = func());
            return result;
        }

        public void Frames(int count)
        {
            Run(() => { for (int i = 0; i < count; ++i) Step(); });
        }

        /// <summary>Runs frames until the condition holds; fails after maxFrames.</summary>
        public void Until(Func<bool> condition, int maxFrames)
        {
            Run(() =>
            {
                for (int i = 0; !condition(); ++i)
                {
                    if (i == maxFrames) throw new TimeoutException("the game never got there; it is at " + GameState.Active()?.GetProfilingName());
                    Step();
                }
            });
        }

        /// <summary>Holds a key down across frames, as a player does, then lets it go.</summary>
        public void Press(Keys key)
        {
            Run(() => s_Keys.Add(key));
            Frames(3);
            Run(() => s_Keys.Remove(key));
            Frames(3);
        }

        /// <summary>Goes back to the main menu, signed in, with an empty stack above it.</summary>
        public void ToMainMenu()
        {
            Run(() =>
            {
                if (GameState.Active() is PressStartState)
                {
                    s_Keys.Add(Keys.Enter);
                    for (int i = 0; i < 3; ++i) Step();
                    s_Keys.Remove(Keys.Enter);
                }
                GameState.PopTo<MainMenu>();
                Microsoft.Xna.Framework.GamerServices.Guide.ShowSignIn(1, false);
            });
            Until(() => GameState.Active() is MainMenu && !LocalData.IsLoading, 600);
            Frames(30);
        }

        // The random blocks that fall in come from Gameplay.Rand: from this seed the same ones fall each
        // run, and none close a cycle of their own that would add to the counts and scores checked.
        public const int SEED = 13;

        /// <summary>Starts a game from the main menu on a board that falls in the same way each run, from the seed.</summary>
        internal InGame StartGame(int menuItem, int seed, LocalData.TutorialState lessons = LocalData.TutorialState.Disabled)
        {
            ToMainMenu();
            Run(() =>
            {
                Gameplay.Rand = new Random(seed);
                for (int i = 0; i < LocalData.Data.Lessons.Length; ++i) LocalData.Data.Lessons[i].State = lessons;
            });
            Choose(menuItem);
            Until(() => GameState.Active() is InGame, 120);
            Frames(600);   // the board falls in
            return Get(() => (InGame)GameState.Active());
        }

        /// <summary>Moves the main menu's bracket to an item with the arrow keys and picks it.</summary>
        public void Choose(int item)
        {
            int at = Get(() => (int)Field(GameState.Active(), "m_SelectedIndex"));
            for (int i = 0; i < (item - at + 7) % 7; ++i) Press(Keys.Down);
            Press(Keys.Enter);
        }

        /// <summary>Every text on screen.</summary>
        public List<string> Texts()
        {
            return Get(() =>
            {
                var texts = new List<string>();
                foreach (var layer in (List<DaldeDex.Graphics.TextObject>[])Field(Game.Graphics, "m_TextObjectLayers"))
                    foreach (var text in layer) texts.Add(text.Text);
                return texts;
            });
        }

        public static object Field(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            return type.GetField(name, flags).GetValue(target is Type ? null : target);
        }

        public void Dispose()
        {
            Run(() => Game.Dispose());
            m_Work.CompleteAdding();
            m_Thread.Join();
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameHost> { }
}
