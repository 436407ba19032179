/*
 * Checks the game's content inside the shared running game: spell definitions and their textures,
 * level spawn tables and curses, a tutorial board's cycle, and that every built asset loads. Each
 * test body goes through GameHost.Run, so it executes on the game's own thread and any exception
 * is rethrown to xUnit. Tests that change level or board state reset it before leaving, because
 * the same game serves every test in the collection.
 */
using System.Collections.Generic;
using System.Linq;
using Annecto;
using DaldeDex;
using DaldeDex.Logic;
using Xunit;

namespace Annecto.Tests
{
    [Collection("game")]
    public class ContentTests
    {
        readonly GameHost m_Host;
        public ContentTests(GameHost host) { m_Host = host; }

        [Fact]
        public void TheSpellsLoadWithTheNamesPlayerCastsAndPatternsNoTwoAlike()
        {
            m_Host.Run(() =>
            {
                // The game ran SpellManager.Load when it started.
                var spells = SpellManager.AllDefinitions.ToList();
                Assert.Equal(new[] { "Brew", "Cure", "Flame", "Shield", "Wish" }, spells.Select(s => s.Name).OrderBy(n => n));
                foreach (var spell in spells)
                {
                    // Each throws when the spell names a texture that is not there.
                    AnnectoGame.TheGame.Graphics.GetTextureByName(spell.GameTextureName);
                    AnnectoGame.TheGame.Graphics.GetTextureByName(spell.BookDescriptionTextureName);
                    Assert.True(spell.Pattern.Length >= 4);
                }
                // Each pattern becomes a key made of its nodes' Type:StepToNextNode pairs joined
                // by commas. The distinct count equals the spell count only if no two keys match.
                Assert.Equal(spells.Count, spells.Select(s => string.Join(",", s.Pattern.Select(p => p.Type + ":" + p.StepToNextNode))).Distinct().Count());
            });
        }

        [Fact]
        public void EveryLevelFillsItsSpawnTableAndEveryCurseIsMetInPlay()
        {
            m_Host.Run(() =>
            {
                LevelManager.Load();
                var levels = (List<LevelConfiguration>)GameHost.Field(typeof(LevelManager), "s_Levels");
                var endgame = (List<LevelConfiguration>)GameHost.Field(typeof(LevelManager), "s_EndgameLevels");
                Assert.NotEmpty(endgame);
                for (int i = 0; i < levels.Count + endgame.Count; ++i)
                    LevelManager.JumpTo(i);   // throws unless the percents make 100
                // Spawn types at or past STANDARD_MAX count as curses, and the rest are standard
                // blocks.
                var curses = levels.Concat(endgame).SelectMany(l => l.SpawnEntries).Select(e => e.SpawnType).Where(t => t >= SpawnType.STANDARD_MAX);
                Assert.Equal(new[] { SpawnType.CurseFrost, SpawnType.CurseDisease, SpawnType.CurseDoom }, curses.Distinct().OrderBy(t => t));
                Assert.All(levels.Concat(endgame), l => Assert.Contains(l.SpawnEntries, e => e.SpawnType < SpawnType.STANDARD_MAX));
                // Reset undoes the jumps, so later tests start at the first level.
                LevelManager.Reset();
            });
        }

        [Fact]
        public void TheTutorialsBigCycleBoardHoldsNoCycleUntilItsMarkedBlockTurns()
        {
            m_Host.Run(() =>
            {
                var board = new Board();
                var cycles = new List<Path>();
                board.OnCycle = (path, interior, winding) => cycles.Add(path);
                board.LoadXml(AnnectoGame.TheGame.Content, "Boards/tutorial_bigcycle");
                Assert.Empty(cycles);

                board[new Coord(-2, -4)].LogicalRotateLeft(board);
                Assert.Single(cycles);
                Assert.Equal(12, cycles[0].Blocks.Count);
                board.Clear(true, true);
            });
        }
        [Fact]
        public void EveryBuiltAssetLoadsThroughTheGamesContentManager()
        {
            string root = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Content");
            // Each path becomes an asset name relative to Content, with no extension and with
            // forward slashes; for example, Content/Textures/Splash/TeamLogo.xnb gives
            // Textures/Splash/TeamLogo. This runs off the game thread because it only reads the
            // file system.
            var names = System.IO.Directory.GetFiles(root, "*.xnb", System.IO.SearchOption.AllDirectories)
                .Select(f => System.IO.Path.ChangeExtension(System.IO.Path.GetRelativePath(root, f), null).Replace('\\', '/'))
                .ToList();
            // The floor keeps a missing or partial Content folder from passing with too few
            // assets.
            Assert.True(names.Count >= 231);
            m_Host.Run(() =>
            {
                foreach (var name in names)
                    Assert.NotNull(AnnectoGame.TheGame.Content.Load<object>(name));
            });
        }
    }
}
