/*
 * Drives the menus with key presses through the shared host and checks which state comes up: the
 * pause menu and quit confirmation, game over leading into the high score table, the spellbook,
 * screen calibration, the credits, audio and the debug keys. Expect polls the active state frame
 * by frame, so a test fails if a screen does not arrive within its frame budget. Values inside the
 * game are read through m_Host.Get, and private fields through GameHost.Field.
 */
using System.IO;
using System.Linq;
using Annecto;
using DaldeDex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Annecto.Tests
{
    /// <summary>The menus and screens around the game, driven with the keyboard.</summary>
    [Collection("game")]
    public class ScreenTests
    {
        /// <summary>
        /// Positions of main menu entries as passed to Choose; entry 1 is not used by these tests.
        /// </summary>
        const int SINGLE_PLAYER = 0, SPELLBOOK = 2, HIGH_SCORES = 3, OPTIONS = 4, CREDITS = 5;
        readonly GameHost m_Host;
        public ScreenTests(GameHost host) { m_Host = host; }

        /// <summary>
        /// Waits up to maxFrames frames, 120 if none is given, for a state of type T to be on top
        /// of the stack.
        /// </summary>
        void Expect<T>(int maxFrames = 120) where T : GameState
        {
            m_Host.Until(() => GameState.Active() is T, maxFrames);
        }

        [Fact]
        public void ThePauseMenuResumesAndQuitsOnlyWhenTheQuitIsConfirmed()
        {
            m_Host.StartGame(SINGLE_PLAYER, GameHost.SEED);
            m_Host.Press(Keys.Escape);
            Expect<PauseMenu>();
            m_Host.Press(Keys.Enter);   // Resume
            Expect<InGame>();

            // Enter opens the pause menu here, as Escape did above.
            m_Host.Press(Keys.Enter);
            Expect<PauseMenu>();
            // Four presses down move the selection from Resume to Quit.
            for (int i = 0; i < 4; ++i) m_Host.Press(Keys.Down);
            m_Host.Press(Keys.Enter);   // Quit
            Expect<ConfirmQuit>();
            m_Host.Press(Keys.Escape);  // stays
            Expect<PauseMenu>();
            m_Host.Press(Keys.Enter);
            Expect<ConfirmQuit>();
            m_Host.Press(Keys.Space);   // quits
            Expect<MainMenu>();
        }

        /// <summary>The high score table takes input once its intro has run.</summary>
        void TableTakesInput()
        {
            // Polls the private m_Active flag of the table state for up to 300 frames.
            m_Host.Until(() => (bool)GameHost.Field(GameState.Active(), "m_Active"), 300);
        }

        [Fact]
        public void WhenTheTimeRunsOutTheGameIsOverAndAHighScoreIsShownInTheTable()
        {
            var game = m_Host.StartGame(SINGLE_PLAYER, GameHost.SEED);
            m_Host.Run(() =>
            {
                // A score 1000 above the best entry is sure to earn the top row.
                game.Players[Gameplay.PrimaryPlayerIndex].Score = LocalData.Data.HighScores.Max(r => r.Score) + 1000;
                // Sets SecondsRemaining to zero through reflection, so the level's time runs out
                // at once.
                typeof(LevelUi).GetProperty("SecondsRemaining").SetValue(game.LevelUi, 0.0);
            });
            // Game over must appear within 10 frames; the high score screen may take up to 600.
            Expect<GameOver>(10);
            Assert.Contains("Game Over", m_Host.Texts());
            Expect<YouGotAHighScore>(600);
            m_Host.Press(Keys.Escape);
            Expect<HighScores>();
            // The table state lists row 0 as newly earned.
            var rows = m_Host.Get(() => ((System.Collections.Generic.IEnumerable<int>)GameHost.Field(GameState.Active(), "m_NewlyEarnedIndices")).ToList());
            Assert.Equal(new[] { 0 }, rows);
            TableTakesInput();
            Assert.Contains("Player 1", m_Host.Texts());
            m_Host.Press(Keys.Escape);
            Expect<MainMenu>();
        }

        [Fact]
        public void TheHighScoresAndTheSpellbookOpenFromTheMainMenuWithUnknownEntriesHidden()
        {
            m_Host.ToMainMenu();
            m_Host.Choose(HIGH_SCORES);
            Expect<HighScores>();
            TableTakesInput();
            string best = m_Host.Get(() => LocalData.Data.HighScores[0].Gamertag);
            Assert.Contains(best, m_Host.Texts());
            m_Host.Press(Keys.Escape);
            Expect<MainMenu>();

            m_Host.Run(() =>
            {
                // One known spell marked as just unlocked and one known curse; every other entry
                // should show as "?" rather than its name.
                LocalData.Data.KnownSpells = new[] { new LocalData.Unlockable { Name = "Flame", JustUnlocked = true } };
                LocalData.Data.KnownCurses = new[] { new LocalData.Unlockable { Name = "FrostCurse" } };
            });
            m_Host.Choose(SPELLBOOK);
            Expect<Spellbook>();
            m_Host.Frames(60);
            var texts = m_Host.Texts();
            Assert.Contains("Flame", texts);
            // Texts are matched whole, so the curse stored as "FrostCurse" is shown as "Frost".
            Assert.Contains("Frost", texts);
            Assert.Contains("?", texts);
            // Wish and Doom are not known, so their names must not be drawn.
            Assert.DoesNotContain("Wish", texts);
            Assert.DoesNotContain("Doom", texts);
            Assert.False(m_Host.Get(() => LocalData.Data.KnownSpells[0].JustUnlocked));   // seen now
            m_Host.Press(Keys.Escape);
            Expect<MainMenu>();
        }

        [Fact]
        public void CalibratingTheScreenIsUndoneByEscapeAndBackLeavesTheOptions()
        {
            m_Host.ToMainMenu();
            m_Host.Choose(OPTIONS);
            Expect<Options>();
            m_Host.Press(Keys.Enter);   // Calibrate Screen
            Expect<ScreenRectState>();
            m_Host.Run(() => AnnectoGame.TheGame.Graphics.RenderToScale = 0.5f);   // what the stick's nudges do
            m_Host.Press(Keys.Escape);
            Expect<Options>();
            // Escape restored the scale that was in effect when calibration opened.
            Assert.Equal(1f, m_Host.Get(() => AnnectoGame.TheGame.Graphics.RenderToScale));
            // Two presses down from Calibrate Screen reach Back.
            m_Host.Press(Keys.Down);
            m_Host.Press(Keys.Down);
            m_Host.Press(Keys.Enter);   // Back
            Expect<MainMenu>();
        }

        [Fact]
        public void TheCreditsRollUntilAKeyAbortsThem()
        {
            m_Host.ToMainMenu();
            m_Host.Choose(CREDITS);
            Expect<CreditsState>();
            // Takes the first credits entity from the private list so its movement can be watched.
            var first = m_Host.Get(() => ((System.Collections.Generic.List<Entity>)GameHost.Field(GameState.Active(), "m_EntityList"))[0]);
            float start = m_Host.Get(() => first.Position.Y);
            m_Host.Frames(300);
            // After 300 frames that entity has moved, and the credits are still on top.
            Assert.NotEqual(start, m_Host.Get(() => first.Position.Y));
            Assert.IsType<CreditsState>(m_Host.Get(() => GameState.Active()));
            m_Host.Press(Keys.Enter);
            Expect<MainMenu>(60);
        }

        [Fact]
        public void TheMusicPlaysAndEverySoundTheCodeNamesIsLoaded()
        {
            m_Host.ToMainMenu();
            var sounds = m_Host.Get(() => ((System.Collections.IDictionary)GameHost.Field(AnnectoGame.TheGame.Audio, "m_AllSounds")).Keys.Cast<string>().ToList());
            Assert.Equal(32, sounds.Count);

            // A sound's limit outlasts a change of its volume.
            m_Host.Run(() =>
            {
                var audio = AnnectoGame.TheGame.Audio;
                // Sets a one second limit and then changes the volume; the sound must still be
                // tracked as limited when it plays.
                audio.SetSoundLimit("Audio/SFX/MenuBack", System.TimeSpan.FromSeconds(1));
                audio.SetSoundVolume("Audio/SFX/MenuBack", 0.5f);
                audio.PlaySound("Audio/SFX/MenuBack");
                Assert.True(((System.Collections.IDictionary)GameHost.Field(audio, "m_PlayingLimitedSounds")).Contains("Audio/SFX/MenuBack"));
                // Sets the limit back to zero for later tests.
                audio.SetSoundLimit("Audio/SFX/MenuBack", System.TimeSpan.Zero);
            });
            // Plays every loaded sound within one frame.
            m_Host.Run(() => { foreach (var sound in sounds) AnnectoGame.TheGame.Audio.PlaySound(sound); });
            Assert.Equal(MediaState.Playing, m_Host.MusicAtTitle);
        }

        [Fact]
        public void TheDebugKeysOpenTheColourTweakerAndTheTestState()
        {
            m_Host.ToMainMenu();
            m_Host.Press(Keys.F1);
            Expect<DebugMenu>();
            m_Host.Press(Keys.Enter);   // Tweak Colors
            Expect<TweakState>();
            m_Host.Frames(30);
            Assert.Contains("TWEAK MODE", m_Host.Texts());
            m_Host.Run(() => GameState.Pop());   // its own exit is the gamepad's B
            Expect<DebugMenu>();
            m_Host.Press(Keys.Escape);
            Expect<MainMenu>();

            m_Host.Press(Keys.F2);
            Expect<GaldalinState>();
            // The song playing when the debug state opens, kept so the test can tell when a
            // different one starts.
            var titleSong = m_Host.Get(() => MediaPlayer.Queue.ActiveSong);
            m_Host.Press(Keys.Enter);   // next song, once the title music has faded out
            m_Host.Press(Keys.Enter);   // and the one after it, asked for while the music fades
            // Waits up to 180 frames for a different song; the master music volume must then be
            // back at the default.
            m_Host.Until(() => MediaPlayer.Queue.ActiveSong != null && MediaPlayer.Queue.ActiveSong != titleSong, 180);
            Assert.Equal(DaldeDex.Audio.Audio.DEFAULT_BGM_VOLUME, m_Host.Get(() => AnnectoGame.TheGame.Audio.MasterMusicVolume));
            m_Host.Press(Keys.Right);
            // Right moves the render offset along x; the next line sets it back to zero for later
            // tests.
            Assert.True(m_Host.Get(() => AnnectoGame.TheGame.Graphics.RenderToPositionOffset.X) > 0);
            m_Host.Run(() => AnnectoGame.TheGame.Graphics.RenderToPositionOffset = Vector2.Zero);
            m_Host.Press(Keys.Escape);
            Expect<MainMenu>();
        }
    }
}
