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
            Run(() => { Game = new AnnectoGame(); Step(); });
            Until(() => GameState.Active() is PressStartState, 3000);
        }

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

        void Step()
        {
            Game.RunOneFrame();
            s_RunQueuedWork.Invoke(null, null);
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
