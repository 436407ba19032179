using System;
using System.Collections.Generic;
using System.Linq;
using Annecto;
using Annecto.CursedBlocks;
using DaldeDex;
using DaldeDex.Logic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Annecto.Tests
{
    /// <summary>Each job of the game, played from the main menu with the keyboard.</summary>
    [Collection("game")]
    public class JobTests
    {
        const int SINGLE_PLAYER = 0, MULTI_PLAYER = 1, OPTIONS = 4;
        readonly GameHost m_Host;
        public JobTests(GameHost host) { m_Host = host; }

        Player Primary(InGame game) { return m_Host.Get(() => game.Players[Gameplay.PrimaryPlayerIndex]); }

        Board BoardOf(InGame game) { return (Board)GameHost.Field(game, "m_Board"); }

        /// <summary>A new board with a 2x2 ring of corners at (0..1, 0..1) that the corner at (0,1)
        /// closes with one turn right.</summary>
        void DropAlmostClosedRing(InGame game)
        {
            m_Host.Run(() =>
            {
                var corners = new[] { (0, 0, Block.Direction.Right), (1, 0, Block.Direction.Up), (1, 1, Block.Direction.Left), (0, 1, Block.Direction.Right) };
                game.ReplaceWithPartialRandomBoard(corners.Select(c =>
                {
                    var e = Entity.Create();
                    e.Attach(new Block(Block.EdgeType.OrthogonalTwo, c.Item3));
                    e.Block.GridPosition = new Coord(c.Item1, InGame.SPAWN_Y);
                    e.Position = Gameplay.BlockToWorld(e.Block.GridPosition);
                    return new KeyValuePair<Coord, InGame.PreSpawnedBlock>(new Coord(c.Item1, c.Item2), new InGame.PreSpawnedBlock(e.Id));
                }).ToArray());
            });
            m_Host.Frames(600);
        }

        void MoveCursorTo(Player player, Coord target)
        {
            while (m_Host.Get(() => player.CursorTarget.x) < target.x) m_Host.Press(Keys.L);
            while (m_Host.Get(() => player.CursorTarget.x) > target.x) m_Host.Press(Keys.J);
            while (m_Host.Get(() => player.CursorTarget.y) < target.y) m_Host.Press(Keys.I);
            while (m_Host.Get(() => player.CursorTarget.y) > target.y) m_Host.Press(Keys.K);
        }

        void CloseRing(InGame game, Player player)
        {
            DropAlmostClosedRing(game);
            MoveCursorTo(player, new Coord(0, 1));
            m_Host.Press(Keys.D);
            m_Host.Until(() => LevelManager.CurrentCyclesCompleted >= 1, 600);
            SeeText("spell", 60);   // the ring has Brew's shape: its reward shows
        }

        void SeeText(string text, int maxFrames)
        {
            for (int i = 0; !m_Host.Texts().Contains(text); i += 10)
            {
                Assert.True(i < maxFrames, "never shown: " + text);
                m_Host.Frames(10);
            }
        }

        [Fact]
        public void SinglePlayerRotatesBlocksClosesACycleScoresItAndMovesOnThroughTheLevels()
        {
            var game = m_Host.StartGame(SINGLE_PLAYER, GameHost.SEED);
            var player = Primary(game);
            Assert.Equal(1, m_Host.Get(() => LevelManager.LevelNumber));
            CloseRing(game, player);
            Assert.Equal(4 * 101, m_Host.Get(() => player.Score));
            m_Host.Until(() => BoardOf(game).Blocks.Count() == Board.BOARD_DIM * Board.BOARD_DIM, 600);   // refilled
            Assert.Contains("Level 1", m_Host.Texts());
            Assert.Contains("1/8", m_Host.Texts());

            // The level ends at its CyclesNeeded, with the transition's single player stats.
            m_Host.Run(() => { while (LevelManager.LevelNumber == 1) LevelManager.IncrementCyclesCompleted(); });
            SeeText("Level Score:", 900);
            m_Host.Frames(900);
            Assert.Contains("Level 2", m_Host.Texts());

            // After the regular levels come the endgame levels, whose cycle counts grow.
            m_Host.Run(() =>
            {
                int regular = ((List<LevelConfiguration>)GameHost.Field(typeof(LevelManager), "s_Levels")).Count;
                LevelManager.JumpTo(regular);
                Assert.True(LevelManager.IsEndgameLevel);
                Assert.Equal((int)(10 * Math.Pow(regular, 1.1)), LevelManager.CurrentCyclesNeeded);
                LevelManager.Reset();
            });
            m_Host.ToMainMenu();
        }

        [Fact]
        public void MultiplayerPlaysTheSameBoardWithTheSignedInPlayersAndItsOwnLevelStats()
        {
            // Signed in on the second and fourth pads: the first slot stays empty, and the fourth
            // player's panel is mirrored on the right.
            m_Host.ToMainMenu();
            m_Host.Run(() =>
            {
                Gameplay.PrimaryPlayerIndex = 1;
                Gamer.SignedInGamers.Clear();
                Gamer.SignedInGamers.Add(new SignedInGamer(PlayerIndex.Two));
                Gamer.SignedInGamers.Add(new SignedInGamer(PlayerIndex.Four));
            });
            try
            {
                var game = m_Host.StartGame(MULTI_PLAYER, GameHost.SEED);
                Assert.Equal(Gameplay.Mode.Multiplayer, m_Host.Get(() => (Gameplay.Mode)GameHost.Field(game, "m_StartingMode")));
                Assert.NotNull(Primary(game));
                Assert.NotNull(m_Host.Get(() => game.Players[3]));

                // A right-hand player with no gamer picture sets up its panel, and sets it up again.
                m_Host.Run(() =>
                {
                    var player = new Player(2);
                    player.Init();
                    player.Reset();
                    Assert.Equal(3, ((System.Collections.IList)GameHost.Field(player, "m_TextShadows")).Count);
                    player.ShutDown();
                });

                m_Host.Run(() => { while (LevelManager.LevelNumber == 1) LevelManager.IncrementCyclesCompleted(); });
                SeeText("Most Points:", 900);
            }
            finally
            {
                m_Host.Run(() => { Gameplay.PrimaryPlayerIndex = 0; Gamer.SignedInGamers.Clear(); });
                m_Host.ToMainMenu();
            }
        }

        [Fact]
        public void SpellsComeFromACycleOfTheirShapeAndCastOrAreRefused()
        {
            var game = m_Host.StartGame(SINGLE_PLAYER, GameHost.SEED);
            var player = Primary(game);
            CloseRing(game, player);   // four corners: the shape of Brew
            m_Host.Until(() => player.SpellSlot != null, 600);
            Assert.Equal("Brew", m_Host.Get(() => player.SpellSlot.Name));
            Assert.Contains(m_Host.Get(() => LocalData.Data.KnownSpells), s => s.Name == "Brew");
            m_Host.Frames(300);

            int blocksBefore = m_Host.Get(() => BoardOf(game).Blocks.Count());
            m_Host.Press(Keys.Space);   // Brew dissolves the cursor's column
            Assert.Null(m_Host.Get(() => player.SpellSlot));
            m_Host.Frames(30);
            Assert.True(m_Host.Get(() => BoardOf(game).Blocks.Count()) < blocksBefore);

            // Cure with no disease on the board is refused, and the spell stays.
            m_Host.Frames(900);
            m_Host.Run(() => player.SpellSlot = SpellManager.Find("Cure"));
            m_Host.Press(Keys.Space);
            Assert.Equal("Cure", m_Host.Get(() => player.SpellSlot.Name));

            // Cure lifts disease and Flame burns frost.
            AddCurse(game, new Coord(4, 4), id => new DiseaseCurse(id));
            AddCurse(game, new Coord(-4, 4), id => new FrostCurse(id));
            m_Host.Frames(60);
            m_Host.Press(Keys.Space);
            Assert.Null(m_Host.Get(() => player.SpellSlot));
            m_Host.Frames(120);
            Assert.Equal(0, CursesOf<DiseaseCurse>());
            m_Host.Run(() => player.SpellSlot = SpellManager.Find("Flame"));
            m_Host.Press(Keys.Space);
            Assert.Null(m_Host.Get(() => player.SpellSlot));
            m_Host.Frames(120);
            Assert.Equal(0, CursesOf<FrostCurse>());

            // Shield shields the column under the cursor.
            m_Host.Run(() => player.SpellSlot = SpellManager.Find("Shield"));
            m_Host.Press(Keys.Space);
            Assert.Null(m_Host.Get(() => player.SpellSlot));
            m_Host.Frames(60);
            Assert.True(CursesOf<Shielded>() > 0);

            // Wish opens the picker of blocks (its choices are the gamepad's).
            m_Host.Run(() => player.SpellSlot = SpellManager.Find("Wish"));
            m_Host.Press(Keys.Space);
            Assert.Equal("MakingWish", m_Host.Get(() => GameHost.Field(player, "m_State").ToString()));
            m_Host.ToMainMenu();
        }
        int CursesOf<T>() where T : Annecto.Curse
        {
            return m_Host.Get(() => Annecto.Curse.AllCursedBlocks.Count(c => c.Value is T));
        }

        void AddCurse(InGame game, Coord at, System.Func<uint, Annecto.Curse> curse)
        {
            m_Host.Run(() =>
            {
                uint id = BoardOf(game)[at].OwnerId;
                Annecto.Curse.Add(id, curse(id), BoardOf(game), Annecto.Curse.AddFlags.PlaySound);
            });
        }

        [Fact]
        public void CursesSpreadAndEndTheGameUnlessShieldedAndDiseaseSpoilsACycle()
        {
            var game = m_Host.StartGame(SINGLE_PLAYER, GameHost.SEED);
            var player = Primary(game);

            // A diseased block in a cycle makes it worth nothing.
            DropAlmostClosedRing(game);
            AddCurse(game, new Coord(0, 0), id => new DiseaseCurse(id));
            MoveCursorTo(player, new Coord(0, 1));
            m_Host.Press(Keys.D);
            m_Host.Until(() => LevelManager.CurrentCyclesCompleted >= 1, 600);
            Assert.Equal(0, m_Host.Get(() => player.Score));
            m_Host.Frames(600);

            // Frost spreads as blocks turn, but not past a shield; doom counts sixteen turns down.
            AddCurse(game, new Coord(-3, 3), id => new FrostCurse(id));
            AddCurse(game, new Coord(-2, 3), id => new Shielded(id, 0));
            MoveCursorTo(player, new Coord(0, 0));
            for (int turn = 1; turn <= 25; ++turn)
            {
                if (turn == 10)
                    AddCurse(game, new Coord(3, -3), id => new DoomCurse(id));
                m_Host.Press(Keys.A);
                m_Host.Frames(30);
            }
            // Twenty-five turns take the frost past two blocks: not to (-1, 3) behind the shield,
            // but to (-3, 5), as far from it.
            System.Func<int, int, bool> frosted = (x, y) => m_Host.Get(() => Annecto.Curse.AllCursedBlocks.Any(c => c.Value is FrostCurse && c.Value.Block.GridPosition.Equals(new Coord(x, y))));
            Assert.False(frosted(-1, 3));
            Assert.True(frosted(-3, 5));
            Assert.Subset(m_Host.Get(() => LocalData.Data.KnownCurses.Select(c => c.Name).ToHashSet()),
                new[] { "DiseaseCurse", "FrostCurse", "DoomCurse", "Shielded" }.ToHashSet());
            m_Host.Until(() => GameState.Active() is GameOver, 400);
            m_Host.ToMainMenu();
        }
        void Turn(Player player, Coord at, Keys key, int times = 1)
        {
            MoveCursorTo(player, at);
            for (int i = 0; i < times; ++i) { m_Host.Press(key); m_Host.Frames(30); }
        }

        [Fact]
        public void TheTutorialsThreeLessonsRunFinishAreSavedAndCanBeReplayed()
        {
            // With this seed the lesson's small ring used to fall in beside random blocks that closed
            // a ring through it with no player behind it, and the game died.
            var game = m_Host.StartGame(SINGLE_PLAYER, 13, LocalData.TutorialState.FirstPlay);
            var player = Primary(game);
            System.Func<string> lesson = () => game.Tutorial.ActiveLesson == null ? null : game.Tutorial.ActiveLesson.Name;
            System.Action<int> step = index => { m_Host.Until(() => (int)GameHost.Field(game.Tutorial.ActiveLesson, "m_CurrentStepIndex") == index, 3000); m_Host.Frames(120); };

            m_Host.Until(() => lesson() == "Core Gameplay", 600);
            step(0);
            for (int i = 0; i < 10; ++i) m_Host.Press(i % 2 == 0 ? Keys.L : Keys.J);
            step(1);
            for (int i = 0; i < 3; ++i) { m_Host.Press(Keys.A); m_Host.Frames(30); }
            step(2);
            for (int i = 0; i < 2; ++i)
            {
                m_Host.Press(Keys.D);   // twice within 0.3 s
                m_Host.Press(Keys.D);
                m_Host.Frames(60);
            }
            step(3);
            m_Host.Frames(900);   // the lesson's small ring falls in
            Turn(player, new Coord(0, 0), Keys.A, 2);
            Turn(player, new Coord(1, 0), Keys.D);
            Turn(player, new Coord(1, 1), Keys.A);
            Turn(player, new Coord(0, 1), Keys.D);
            step(7);
            m_Host.Frames(900);   // the big cycle's board falls in
            Turn(player, new Coord(-2, -4), Keys.A);
            m_Host.Until(() => lesson() != "Core Gameplay", 4000);

            // A spell found while no lesson runs starts the spells lesson. It wants the
            // spellbook, which the pad's Back button opens during it.
            DropAlmostClosedRing(game);
            Turn(player, new Coord(0, 1), Keys.D);
            m_Host.Until(() => lesson() == "Spells", 600);
            step(1);
            m_Host.Run(() => GameState.Push(new Spellbook(Gameplay.PrimaryPlayerIndex, game.Tutorial.TutorialSpell, game)));
            m_Host.Until(() => lesson() != "Spells", 6000);

            m_Host.Run(() =>
            {
                uint id = BoardOf(game)[new Coord(2, 2)].OwnerId;
                Annecto.Curse.Add(id, new FrostCurse(id), BoardOf(game), Annecto.Curse.AddFlags.PlaySound);
            });
            m_Host.Until(() => lesson() == "Curses", 600);
            m_Host.Until(() => lesson() == null, 3000);
            Assert.All(m_Host.Get(() => LocalData.Data.Lessons), l => Assert.Equal(LocalData.TutorialState.Disabled, l.State));

            // Options > Replay Tutorial plays them again.
            m_Host.ToMainMenu();
            m_Host.Choose(OPTIONS);
            m_Host.Until(() => GameState.Active() is Options, 60);
            m_Host.Press(Keys.Down);
            m_Host.Press(Keys.Enter);
            m_Host.Until(() => GameState.Active() is InGame, 120);
            game = m_Host.Get(() => (InGame)GameState.Active());
            m_Host.Until(() => lesson() == "Core Gameplay", 900);
            m_Host.ToMainMenu();
        }
    }
}
