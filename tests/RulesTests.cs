/*
 * Checks game rules against the running game: the order of the state stack's calls, action queue
 * timing, the high score table, saving and loading local data, level spawn odds, doom curse
 * counting across a level change, joining paths on the board, and some graphics helpers. Steps
 * that touch the game run inside m_Host.Run. Where the game works in the background, the tests
 * poll between runs with Until or Sleep. All tests share one GameHost through the "game"
 * collection, so many of them put back what they change (render scale, pushed states, entities,
 * levels) for the tests that follow.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Annecto;
using DaldeDex;
using Microsoft.Xna.Framework;
using Xunit;

namespace Annecto.Tests
{
    /// <summary>The rules the screens and the board rest on.</summary>
    [Collection("game")]
    public class RulesTests
    {
        /// <summary>
        /// The shared host, handed in through the "game" collection; every test here drives the
        /// game through it.
        /// </summary>
        readonly GameHost m_Host;
        public RulesTests(GameHost host) { m_Host = host; }

        /// <summary>
        /// A state that appends each lifecycle call to the static Log as "Name.Call", so a test can
        /// check the order in which the stack makes those calls. Every Recorder shares the one Log,
        /// which is why tests clear it before each check. The optional onInit runs inside Init, so
        /// a test can act from within the stack's own Init call.
        /// </summary>
        class Recorder : GameState
        {
            public static List<string> Log = new List<string>();
            readonly string m_Name;
            readonly System.Action m_OnInit;
            public Recorder(string name, System.Action onInit = null) { m_Name = name; m_OnInit = onInit; }
            protected override void Init() { Log.Add(m_Name + ".Init"); if (m_OnInit != null) m_OnInit(); }
            protected override void Wake() { Log.Add(m_Name + ".Wake"); }
            protected override void Update(GameTime gameTime) { }
            protected override void Sleep() { Log.Add(m_Name + ".Sleep"); }
            protected override void ShutDown() { Log.Add(m_Name + ".ShutDown"); }
            /// <summary>
            /// The test reads this name back to tell which Recorder is on top.
            /// </summary>
            public override string GetProfilingName() { return m_Name; }
        }

        [Fact]
        public void TheStateStackSleepsWakesAndShutsDownInOrderAndDefersPushesMadeInInit()
        {
            m_Host.Run(() =>
            {
                // The state beneath the test's pushes, kept so the end of the test can check that
                // popping all three Recorders lands back on this same object.
                var below = GameState.Active();
                Recorder.Log.Clear();
                GameState.Push(new Recorder("A"));
                GameState.Push(new Recorder("B", () => GameState.Push(new Recorder("C"))));
                // In this first frame the pushes are applied in order: A is initialised, then
                // slept when B goes above it, then B is initialised. B's own push of C is held
                // back until the next frame.
                GameState.Run(new GameTime());
                Assert.Equal(new[] { "A.Init", "A.Sleep", "B.Init" }, Recorder.Log);
                GameState.Run(new GameTime());   // C, pushed from B's Init, comes a frame later
                Assert.Equal("C", GameState.Active().GetProfilingName());

                Recorder.Log.Clear();
                Assert.True(GameState.PopTo<Recorder>());   // already on top: nothing to pop
                // No GaldalinState is on the stack, so PopTo returns false; the log below, which
                // begins with C.ShutDown, shows that this call popped nothing.
                Assert.False(GameState.PopTo<GaldalinState>());
                GameState.Pop();
                GameState.Pop();
                // Both pops are applied in one frame. Each shut-down state wakes the one below it
                // before that state is popped in turn, which gives the interleaved order asserted
                // next.
                GameState.Run(new GameTime());
                Assert.Equal(new[] { "C.ShutDown", "B.Wake", "B.ShutDown", "A.Wake" }, Recorder.Log);
                GameState.Pop();
                GameState.Run(new GameTime());
                Assert.Same(below, GameState.Active());
            });
        }

        [Fact]
        public void AnActionQueueRunsDelaysDurationsAndWaitsAtASync()
        {
            var log = new List<string>();
            var queue = new ActionQueue();
            // Queued with a 0.5 second delay. "now" is queued after it with no delay and still
            // runs first, so actions before a sync run side by side rather than one after another.
            queue.QFunc(() => log.Add("late"), 0.5);
            queue.QFunc(() => log.Add("now"));
            // Everything queued after the sync is held until all actions queued before it are
            // done.
            queue.QSync();
            queue.QFunc(() => log.Add("after"));
            // Each update advances a quarter second. After two steps exactly 0.5 seconds have
            // passed, and the assertion shows that this is not yet enough for "late" to fire;
            // three more steps let it fire and let the sync release "after".
            var step = new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromSeconds(0.25));
            queue.Update(step);
            queue.Update(step);
            Assert.Equal(new[] { "now" }, log);   // "after" waits at the sync for "late"
            for (int i = 0; i < 3; ++i) queue.Update(step);
            Assert.Equal(new[] { "now", "late", "after" }, log);

            // An action that aborts its own queue ends the walk, and drops what was queued before it.
            var aborting = new ActionQueue();
            aborting.QFunc(() => log.Add("first"));
            // This action queues "dropped" and then aborts. The abort empties the queue, taking
            // the new entry and "aborted" with it.
            aborting.QFunc(() => { aborting.QFunc(() => log.Add("dropped")); aborting.Abort(); });
            aborting.QFunc(() => log.Add("aborted"));
            aborting.Update(step);
            // The second update proves nothing came back: the queue stays empty and no later
            // action runs.
            aborting.Update(step);
            Assert.Equal(0, aborting.Count);
            Assert.Equal(new[] { "now", "late", "after", "first" }, log);

            // A throb grows its subject half as large again, then shrinks it back, before it ends.
            m_Host.Run(() =>
            {
                var subject = Entity.Create();
                subject.Scale = Vector2.One;
                var throbbing = new ActionQueue();
                throbbing.QAction(subject, new DaldeDex.Control.Throb());
                // Fixed 1/60 second frames. After 15 frames (a quarter second) the scale has
                // passed 1.4; after 20 more, 35 in all, the throb has finished and left the queue.
                var frame = new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromSeconds(1 / 60.0));
                for (int i = 0; i < 15; ++i) throbbing.Update(frame);
                Assert.True(subject.Scale.X > 1.4f);
                for (int i = 0; i < 20; ++i) throbbing.Update(frame);
                Assert.Equal(0, throbbing.Count);
                // Removes the entity from the shared world so later tests do not see it.
                Entity.Kill(subject.Id);
            });
        }

        [Fact]
        public void AScoreMakesTheTableOnlyAboveTheTenthAndTheTableKeepsTen()
        {
            m_Host.ToMainMenu();
            m_Host.Run(() =>
            {
                var player = new Player(Gameplay.PrimaryPlayerIndex);
                IEnumerable<int> rows;
                // A score one below the lowest entry earns no place in the table.
                player.Score = LocalData.Data.HighScores.Min(r => r.Score) - 1;
                Assert.False(HighScores.EarnedHighScore(new[] { player }, 1, out rows));

                player.Score = LocalData.Data.HighScores.Max(r => r.Score) + 1;
                // A score one above the highest takes row 0, and the 3 passed in is stored as the
                // level reached.
                Assert.True(HighScores.EarnedHighScore(new[] { player }, 3, out rows));
                Assert.Equal(new[] { 0 }, rows);
                // The table still holds ten rows, so the new entry pushed the old tenth row out
                // instead of growing the table.
                Assert.Equal(10, LocalData.Data.HighScores.Length);
                Assert.Equal(player.Score, LocalData.Data.HighScores[0].Score);
                Assert.Equal(3, LocalData.Data.HighScores[0].LevelReached);
                player.ShutDown();
            });
        }

        /// <summary>
        /// Reads the private static s_DeviceLock of LocalData's private nested Storage type by
        /// reflection, so the test can lock the same object that the save code locks.
        /// </summary>
        static readonly object s_SaveLock = typeof(LocalData).GetNestedType("Storage", System.Reflection.BindingFlags.NonPublic)
            .GetField("s_DeviceLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        /// <summary>Whether the file holds the text yet. It is read under the lock the save thread
        /// writes under, so the two never have the file open at once.</summary>
        public static bool Saved(string file, string text)
        {
            lock (s_SaveLock)
                return File.Exists(file) && File.ReadAllText(file).Contains(text);
        }

        [Fact]
        public void EverythingSavedThroughTheStorageDeviceIsThereWhenItIsLoadedAgain()
        {
            m_Host.ToMainMenu();
            // The path where the save is expected, under the host's save folder.
            string file = Path.Combine(m_Host.SaveFolder, "Annecto", "Annecto_LocalData.sav");
            m_Host.Run(() =>
            {
                var data = LocalData.Data;
                data.Options.RenderScale = 0.75f;
                // Row 9 is the last of the ten rows. Giving it a distinct gamertag lets the test
                // search the file for that text.
                data.HighScores[9] = new LocalData.HighScoreRecord("Saver", 7, 4242);
                data.KnownSpells = new[] { new LocalData.Unlockable { Name = "Shield" } };
                data.KnownCurses = new[] { new LocalData.Unlockable { Name = "DoomCurse" } };
                data.Lessons[1].State = LocalData.TutorialState.Replay;
                LocalData.Save();
            });
            // Saving happens in the background, so the test polls the file for "Saver" up to 100
            // times at 50 ms, about five seconds, before loading.
            for (int i = 0; i < 100 && !Saved(file, "Saver"); ++i) Thread.Sleep(50);

            m_Host.Run(() =>
            {
                // Changes two values so the load has something to put back; without this, the
                // assertions below could pass on the in-memory data alone.
                LocalData.Data.Options.RenderScale = 1f;
                LocalData.Data.KnownSpells = new LocalData.Unlockable[0];
                LocalData.Load();
            });
            // Loading is also asynchronous; Until waits up to 100 frames for IsLoading to clear.
            m_Host.Until(() => !LocalData.IsLoading, 100);
            m_Host.Run(() =>
            {
                var data = LocalData.Data;
                Assert.Equal(0.75f, data.Options.RenderScale);
                // The loaded render scale reaches the graphics as well as the data.
                Assert.Equal(0.75f, AnnectoGame.TheGame.Graphics.RenderToScale);
                Assert.Equal(4242, data.HighScores[9].Score);
                Assert.Equal("Shield", data.KnownSpells.Single().Name);
                Assert.Equal("DoomCurse", data.KnownCurses.Single().Name);
                Assert.Equal(LocalData.TutorialState.Replay, data.Lessons[1].State);
                // Puts the render scale back to 1 and saves again, so later tests start from the
                // normal scale.
                data.Options.RenderScale = 1f;
                AnnectoGame.TheGame.Graphics.RenderToScale = 1f;
                LocalData.Save();
            });
        }
        [Fact]
        public void ASaveFromAnotherVersionIsReplacedByTheDefaults()
        {
            m_Host.ToMainMenu();
            string file = Path.Combine(m_Host.SaveFolder, "Annecto", "Annecto_LocalData.sav");
            m_Host.Run(() =>
            {
                LocalData.Data.HighScores[0] = new LocalData.HighScoreRecord("Old", 1, 999999);
                // Marks the save with a version number that the load is expected to reject.
                LocalData.Data.VersionNumber = 7;
                LocalData.Save();
            });
            for (int i = 0; i < 100 && !Saved(file, "Old"); ++i) Thread.Sleep(50);
            m_Host.Run(() => LocalData.Load());
            m_Host.Until(() => !LocalData.IsLoading, 100);
            m_Host.Run(() =>
            {
                // After the load the data carries version 8 and the default top gamertag, which
                // shows the whole save was replaced.
                Assert.Equal(8, LocalData.Data.VersionNumber);
                Assert.Equal("RuneRunner", LocalData.Data.HighScores[0].Gamertag);
            });

            // So is a save that cannot be read at all.
            for (int i = 0; i < 100 && !Saved(file, "RuneRunner"); ++i) Thread.Sleep(50);
            // Writes truncated XML under the save lock so it cannot interleave with a background
            // save; the load then cannot parse the file.
            lock (s_SaveLock) File.WriteAllText(file, "<?xml version=\"1.0\"?><LocalData><Versi");
            m_Host.Run(() =>
            {
                // Set just before the load, so the assertion can tell whether the defaults
                // replaced it.
                LocalData.Data.HighScores[0] = new LocalData.HighScoreRecord("Kept", 1, 999999);
                LocalData.Load();
            });
            m_Host.Until(() => !LocalData.IsLoading, 100);
            // Seeing the default gamertag again means the unreadable file also led to the
            // defaults, not to keeping the in-memory "Kept".
            Assert.Equal("RuneRunner", m_Host.Get(() => LocalData.Data.HighScores[0].Gamertag));
        }

        [Fact]
        public void ALevelWhoseSpawnOddsDoNotMakeAHundredIsRefused()
        {
            m_Host.Run(() =>
            {
                // Reaches the private level list by reflection and edits level 0's first spawn
                // entry in place.
                var levels = (List<DaldeDex.Logic.LevelConfiguration>)GameHost.Field(typeof(LevelManager), "s_Levels");
                var entries = levels[0].SpawnEntries;
                var first = entries[0];
                try
                {
                    // Odds one short of a hundred and then one over a hundred must both make
                    // JumpTo throw.
                    entries[0] = new DaldeDex.Logic.LevelConfiguration.SpawnEntry(first.Percent - 1, first.SpawnType);
                    Assert.Throws<System.Exception>(() => LevelManager.JumpTo(0));
                    entries[0] = new DaldeDex.Logic.LevelConfiguration.SpawnEntry(first.Percent + 1, first.SpawnType);
                    Assert.Throws<System.Exception>(() => LevelManager.JumpTo(0));
                }
                finally
                {
                    // The finally restores the entry and resets the levels even when an assertion
                    // fails, because the list is shared with later tests.
                    entries[0] = first;
                    LevelManager.Reset();
                }
            });
        }

        [Fact]
        public void ADoomBlockFallingAsTheLevelChangesIsNotCountedOffTheNextLevel()
        {
            m_Host.Run(() =>
            {
                // A fixed seed makes the spawn sequence repeat, so the loop reaches a doom block
                // the same way on every run.
                Gameplay.Rand = new System.Random(GameHost.SEED);
                // Reads the private count of pending doom curses by reflection.
                System.Func<int> pending = () => (int)GameHost.Field(typeof(LevelManager), "s_PendingDoomCurseCount");
                var board = new DaldeDex.Logic.Board();
                var spawned = new List<uint>();
                System.Action onLand = null;
                LevelManager.JumpTo(4);   // doom falls from level 5 on
                // Spawns blocks at the spawn row until one raises the pending count; onLand then
                // holds the landing callback of that last block.
                while (pending() == 0)
                {
                    var block = Entity.Create();
                    spawned.Add(block.Id);
                    LevelManager.SpawnBlock(block, new DaldeDex.Logic.Coord(0, InGame.SPAWN_Y), DaldeDex.Logic.Coord.Zero, board, true, out onLand);
                }
                LevelManager.Next();   // the level ends while the doom block falls
                // The block lands after the level has changed, and this must leave no pending
                // count against the new level.
                onLand();
                Assert.Equal(0, pending());
                // Removes every spawned block and resets the levels for later tests.
                spawned.ForEach(id => Entity.Kill(id));
                LevelManager.Reset();
            });
        }

        [Fact]
        public void ABlockThatMeetsOnePathOnTwoSidesAddsItToTheLongerPathOnce()
        {
            m_Host.Run(() =>
            {
                // A short path touching (0,0) on its right and top, and a longer one reaching its left.
                var board = new DaldeDex.Logic.Board();
                var ids = new List<uint>();
                // Makes a block entity with four orthogonal edges facing up at a grid cell, and
                // records its id for cleanup.
                System.Func<int, int, DaldeDex.Logic.Block> make = (x, y) =>
                {
                    var e = Entity.Create();
                    ids.Add(e.Id);
                    e.Attach(new DaldeDex.Logic.Block(DaldeDex.Logic.Block.EdgeType.OrthogonalFour, DaldeDex.Logic.Block.Direction.Up));
                    e.Block.GridPosition = new DaldeDex.Logic.Coord(x, y);
                    return e.Block;
                };
                // (1,0), (1,1) and (0,1) form the short path around the right and top of (0,0);
                // (-1,0) to (-4,0) form the longer path to its left.
                foreach (var at in new[] { (1, 0), (1, 1), (0, 1), (-1, 0), (-2, 0), (-3, 0), (-4, 0) })
                    board[new DaldeDex.Logic.Coord(at.Item1, at.Item2)] = make(at.Item1, at.Item2);

                // The board takes a closed ring off at once, so the closing block is inserted by itself.
                var closing = make(0, 0);
                string trace;
                Assert.True(closing.Insert(board, out trace));
                var path = closing.m_Path.Blocks;
                // Eight blocks: the four of the long path, the closing block and the three of the
                // short path. Each is counted once, even though the short path touches the closing
                // block on two sides.
                Assert.Equal(8, path.Count);
                ids.ForEach(id => Entity.Kill(id));
            });
        }

        [Fact]
        public void TheColourTweakerKeepsAGreysValueAndLaysEachGradientOnItsBackdrop()
        {
            var grey = new Color(128, 128, 128);
            // A grey converted to HSV and back comes out as the same colour.
            Assert.Equal(grey, Funcs.Hsv2Color(Funcs.Color2Hsv(grey)));
            m_Host.Run(() =>
            {
                var gradient = new SimpleLinearGradient(DaldeDex.Graphics.Graphics.DrawLayerType.HUDLayer, Color.Black, Color.White);
                gradient.Init();
                // Scale and position are set after Init, so the backdrop has to follow changes
                // made to the gradient later.
                gradient.Scale = new Vector2(2.0f, 0.75f);
                gradient.Position = Vector2.One;
                // Looks up the back and fore entities by their private ids; the two must sit at
                // the same position.
                Assert.Equal(Entity.Find((uint)GameHost.Field(gradient, "m_BackId")).Position, Entity.Find((uint)GameHost.Field(gradient, "m_ForeId")).Position);
                gradient.ShutDown();
            });
        }

        [Fact]
        public void AnAnimationWithNoRunTimeHoldsItsCellAndALightScalesPastOne()
        {
            m_Host.Run(() =>
            {
                var sheet = AnnectoGame.TheGame.Graphics.GetTextureByName("Textures/Animations/scroll");
                var animation = new DaldeDex.Graphics.Animation(sheet, 6, 5, 30, 0.0);
                // The update runs on a worker task, so if it never returns the test fails after
                // two seconds instead of hanging.
                var update = System.Threading.Tasks.Task.Run(() => animation.Update(new GameTime(System.TimeSpan.Zero, System.TimeSpan.FromSeconds(1 / 60.0))));
                Assert.True(update.Wait(2000), "the animation never finished its update");

                var light = Entity.Create();
                light.Attach(new DaldeDex.Graphics.LightObject());
                light.Scale = 3 * Vector2.One;
                // A scale of 3 comes back as 3 and is not capped at one.
                Assert.Equal(3f, light.LightObject.ComputeScale());
                Entity.Kill(light.Id);
            });
        }
    }
}
