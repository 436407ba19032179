/*
 * Builds, saves and shows the ten-best score table. EarnedHighScore merges the stored records with
 * one new record per player that has a gamer. It sorts them by score, keeps the top
 * NUM_RECORDED_SCORES, writes them to LocalData only when a new record survives, and reports where
 * the new records landed. Those positions go to the constructor, and Init turns each stored record
 * into a row, highlighting the reported ones. A static action queue runs the intro, and ShutDown
 * replaces it with an outro; Update ignores input until the intro's last queued step sets
 * m_Active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using DaldeDex.Graphics.Particles;

namespace Annecto
{
    /// <summary>
    /// Game state showing the score table for one player's pad; the background entity and the
    /// transition queue are static, so the next Init can find them again.
    /// </summary>
    internal class HighScores : GameState
    {
        /// <summary>
        /// Shows the table with no row highlighted.
        /// </summary>
        public HighScores(int playerIndex)
            : this(playerIndex, Enumerable.Empty<int>())
        {
        }

        /// <summary>
        /// newlyEarnedIndices are positions in LocalData.Data.HighScores, as reported by
        /// EarnedHighScore; it is stored as given and only enumerated later in Init.
        /// </summary>
        public HighScores(int playerIndex, IEnumerable<int> newlyEarnedIndices)
        {
            m_PlayerIndex = playerIndex;
            m_NewlyEarnedIndices = newlyEarnedIndices;
        }

        /// <summary>
        /// Returns true and saves only when at least one new record makes the top
        /// NUM_RECORDED_SCORES. Example: ten stored scores, three of them above 650, and a player
        /// scoring 650. The list grows to eleven, the 650 record sorts to index 3 and the lowest is
        /// dropped, so newlyEarnedIndices is {3}. With fewer than ten stored, every new record is
        /// kept. On false, newlyEarnedIndices is empty and LocalData is not touched.
        /// </summary>
        public static bool EarnedHighScore(IEnumerable<Player> players, int levelReached,
                                           out IEnumerable<int> newlyEarnedIndices)
        {
            // List containing all recordings, new and old.
            var highScores = new List<SortableRecord>();

            // Pre-load the high score records that we already know about.
            highScores.AddRange(
                LocalData.Data.HighScores.Select(rec => new SortableRecord(rec)));

            // Then add the new ones.
            foreach (var player in players)
            {
                // Null players and players with no gamer add nothing, since the record needs the
                // gamer's gamertag.
                if (player != null)
                {
                    var gamer = Gameplay.GamerForPlayerIndex(player.Index);
                    if (gamer != null)
                    {
                        var highScoreRecord = new LocalData.HighScoreRecord(
                            gamer.Gamertag, levelReached, player.Score);

                        // Flagged as just earned so its position can still be found after sorting.
                        highScores.Add(new SortableRecord(highScoreRecord, true));
                    }
                }
            }

            // Sort highest-to-lowest
            highScores.Sort();

            // Trim the excess records
            if (highScores.Count > NUM_RECORDED_SCORES) {
                // Example: ten stored plus two new gives twelve, so RemoveRange(10, 2) drops the
                // two lowest; a new record that falls there is neither saved nor reported.
                highScores.RemoveRange(NUM_RECORDED_SCORES, highScores.Count - NUM_RECORDED_SCORES);
            }

            // Get the indices of all the scores earned by the player(s).
            var newlyEarnedHighScoreIndices = new List<int>();
            // Indices are taken after sorting and trimming, so they match positions in the array
            // saved below and later read by Init.
            for (var i = 0; i < highScores.Count; ++i) {
                if (highScores[i].JustEarned)
                    newlyEarnedHighScoreIndices.Add(i);
            }

            // If at least one new score was earned, save the new set to the LocalData.
            bool earnedHighScore = newlyEarnedHighScoreIndices.Count > 0;
            if (earnedHighScore)
            {
                // The whole stored array is replaced by the sorted, trimmed list, in the same
                // order the reported indices refer to.
                LocalData.Data.HighScores
                    = highScores.Select(sortableRec => sortableRec.HighScoreRecord)
                                     .ToArray();

                LocalData.Save();
            }

            newlyEarnedIndices = newlyEarnedHighScoreIndices;
            return earnedHighScore;
        }

        #region GameState overrides

        /// <summary>
        /// Aborts any queue left by an earlier instance and sets up the background. It then builds
        /// one row per stored record, lays the rows out and queues their fades, and finally adds
        /// the three column headers.
        /// </summary>
        protected override void Init()
        {
            // The queue is static, so an earlier instance's outro may still be pending on it; it
            // is aborted before a fresh queue is handed to Gameplay.UiActions.
            if (s_TransitionActions != null)
                s_TransitionActions.Abort();

            s_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(s_TransitionActions);

            // When Entity.Find still finds the stored background id, that entity is reused instead
            // of a second background being created.
            if (Entity.Find(s_Background) == null)
            {
                var background = Entity.Create();
                background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                background.Drawable.DiffuseMapName = "Textures/UI/HighScores";
                background.Drawable.IsGlowMapped = true;
                background.Drawable.GlowMapName = background.Drawable.DiffuseMapName;
                background.Drawable.GlowCoefficient = 0.0f;
                background.Drawable.IsNormalMapped = false;
                background.Drawable.Alpha = 0.0f;
                background.Drawable.EmitGodRays = true;
                background.Drawable.CrepuscularAttenuation = 0.0f;
                background.Scale = Gameplay.ComputeScaleFromTexelSize(800, 550);
                // Starts at alpha 0, five units below the origin; the FadeAlpha and Translate
                // queued below bring it to full alpha at Vector2.Zero.
                background.Position = -Vector2.UnitY * 5;
                background.Drawable.ZOrder = 0.2f;
                s_Background = background.Id;
            }

            // Input is ignored from here until the function queued at the end of Init sets this
            // back to true.
            m_Active = false;

            s_TransitionActions.QAction(s_Background, new FadeAlpha(1.0f), null, BG_FADE_TIME);

            s_TransitionActions.QAction(
                s_Background,
                new Translate(Vector2.Zero, new SmoothStep()),
                null, BG_SLIDE_TIME);

            // Load the high score records.
            m_Entries = new List<Entry>(NUM_RECORDED_SCORES);

            // Each stored record gets a row at the same index, highlighted when that index is one
            // EarnedHighScore reported.
            for (var i = 0; i < LocalData.Data.HighScores.Length; ++i)
            {
                var highScore = LocalData.Data.HighScores[i];
                var isNew = m_NewlyEarnedIndices.Contains(i);

                m_Entries.Add(new Entry(i, highScore, isNew));
            }

            for (var i = 0; i < m_Entries.Count; ++i)
            {
                // Rows stack downward from LIST_ORIGIN: row 0 sits on the origin, and row 3 sits 3
                // * LIST_ROW_HEIGHT below it.
                var basePos = LIST_ORIGIN - i*LIST_ROW_HEIGHT*Vector2.UnitY;

                var gamertagTextEntity = Entity.Find(m_Entries[i].GamertagTextId);
                if (gamertagTextEntity != null)
                {
                    // Gamertags are left-justified at X offset 0, while level and score text is
                    // right-justified, so it ends at X offsets 7.1 and 5.85.
                    gamertagTextEntity.Position = basePos + LIST_COLUMN_GAMERTAG*Vector2.UnitX;
                }
                s_TransitionActions.QAction(gamertagTextEntity,
                                  new FadeText(1.0f), ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);

                var levelTextEntity = Entity.Find(m_Entries[i].LevelTextId);
                if (levelTextEntity != null)
                {
                    levelTextEntity.Position = basePos + LIST_COLUMN_LEVEL*Vector2.UnitX;
                }
                s_TransitionActions.QAction(levelTextEntity,
                                  new FadeText(1.0f), ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);

                var scoreTextEntity = Entity.Find(m_Entries[i].ScoreTextId);
                if (scoreTextEntity != null)
                {
                    scoreTextEntity.Position = basePos + LIST_COLUMN_SCORE*Vector2.UnitX;
                }
                s_TransitionActions.QAction(scoreTextEntity,
                                  new FadeText(1.0f), ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);

                var newBar = Entity.Find(m_Entries[i].NewBarId);
                if (newBar != null)
                {
                    // Only highlighted rows created a bar; it keeps the fixed X of
                    // LIST_NEWBAR_XPOS and takes the row's Y.
                    newBar.Position = new Vector2(LIST_NEWBAR_XPOS, basePos.Y);
                    s_TransitionActions.QAction(newBar,
                                      new FadeAlpha(1.0f), ENTRY_FADE_DELAY, ENTRY_FADE_DURATION);
                }
            }

            // Add headers
            var labelGamertag = Entity.Create();
            m_LabelGamertag = labelGamertag.Id;
            // Headers are children of this state's LifeLink, unlike the row entities, which
            // Entry.ShutDown kills directly.
            this.LifeLink.AddChild(labelGamertag);

            labelGamertag.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            labelGamertag.TextObject.FontName = "SpriteFonts/Pescadero";
            labelGamertag.TextObject.Justification = TextObject.JustificationType.BottomLeft;
            labelGamertag.TextObject.TextColor = TEXT_COLOR_NORMAL;
            labelGamertag.TextObject.ZOrder = 0.4f;
            labelGamertag.TextObject.Text = "Player";
            labelGamertag.TextObject.Alpha = 0.0f;
            // Headers sit LIST_HEADERS_VERT_OFFSET above row 0 at the same column offsets; bottom
            // justification rests their text on that line.
            labelGamertag.Position = LIST_ORIGIN
                                     + new Vector2(LIST_COLUMN_GAMERTAG, LIST_HEADERS_VERT_OFFSET);
            labelGamertag.Scale = LIST_HEADER_SCALE;

            s_TransitionActions.QAction(labelGamertag,
                new FadeText(1.0f), LABELS_FADE_DELAY, LABELS_FADE_DURATION);


            var labelScore = Entity.Create();
            m_LabelScore = labelScore.Id;
            this.LifeLink.AddChild(labelScore);

            labelScore.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            labelScore.TextObject.FontName = "SpriteFonts/Pescadero";
            labelScore.TextObject.Justification = TextObject.JustificationType.BottomRight;
            labelScore.TextObject.TextColor = TEXT_COLOR_NORMAL;
            labelScore.TextObject.ZOrder = 0.4f;
            labelScore.TextObject.Text = "Score";
            labelScore.TextObject.Alpha = 0.0f;
            labelScore.Position = LIST_ORIGIN
                                  + new Vector2(LIST_COLUMN_SCORE, LIST_HEADERS_VERT_OFFSET);
            labelScore.Scale = LIST_HEADER_SCALE;

            s_TransitionActions.QAction(labelScore,
                new FadeText(1.0f), LABELS_FADE_DELAY, LABELS_FADE_DURATION);


            var labelLevel = Entity.Create();
            m_LabelLevel = labelLevel.Id;
            this.LifeLink.AddChild(labelLevel);

            labelLevel.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
            labelLevel.TextObject.FontName = "SpriteFonts/Pescadero";
            labelLevel.TextObject.Justification = TextObject.JustificationType.BottomRight;
            labelLevel.TextObject.TextColor = TEXT_COLOR_NORMAL;
            labelLevel.TextObject.ZOrder = 0.4f;
            labelLevel.TextObject.Text = "Level";
            labelLevel.TextObject.Alpha = 0.0f;
            labelLevel.Position = LIST_ORIGIN
                                  + new Vector2(LIST_COLUMN_LEVEL, LIST_HEADERS_VERT_OFFSET);
            labelLevel.Scale = LIST_HEADER_SCALE;

            s_TransitionActions.QAction(labelLevel,
                new FadeText(1.0f), LABELS_FADE_DELAY, LABELS_FADE_DURATION);


            // Queued after all the intro actions, so the screen accepts input only once they are
            // queued through.
            s_TransitionActions.QFunc(delegate { m_Active = true; }, 0.5);
        }

        protected override void Wake()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            // Once the intro has run, Escape, B or Back on this player's pad leaves the screen
            // with the back sound.
            if (m_Active && (Gameplay.IsTriggered(Keys.Escape) ||
                   Gameplay.IsTriggered(m_PlayerIndex, Buttons.B) ||
                   Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))) 
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
                Pop();
            }
        }

        protected override void Sleep()
        {
        }

        /// <summary>
        /// Replaces whatever is left of the intro with an outro. Each header fades, slides five
        /// units down from its header position and is killed. The background fades and slides back
        /// to where Init started it. Rows are killed at once, without animation.
        /// </summary>
        protected override void ShutDown()
        {
            s_TransitionActions.Abort();
            s_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(s_TransitionActions);

            // The same five-unit offset the background starts from in Init.
            Vector2 invisibleYOffset = -Vector2.UnitY * 5;

            s_TransitionActions.QAction(m_LabelScore,
                new FadeText(0.0f), null, OUTRO_FADE_TIME);
            
            s_TransitionActions.QAction(m_LabelScore,
                new Translate((LIST_ORIGIN + new Vector2(LIST_COLUMN_SCORE, LIST_HEADERS_VERT_OFFSET)) + invisibleYOffset,
                              new SmoothStep()), null, OUTRO_SLIDE_TIME);

            s_TransitionActions.QKill(m_LabelScore, 0.25);


            s_TransitionActions.QAction(m_LabelGamertag,
                new FadeText(0.0f), null, OUTRO_FADE_TIME);

            s_TransitionActions.QAction(m_LabelGamertag,
                new Translate((LIST_ORIGIN + new Vector2(LIST_COLUMN_GAMERTAG, LIST_HEADERS_VERT_OFFSET)) + invisibleYOffset,
                              new SmoothStep()), null, OUTRO_SLIDE_TIME);

            s_TransitionActions.QKill(m_LabelGamertag, 0.25);


            s_TransitionActions.QAction(m_LabelLevel,
                new FadeText(0.0f), null, OUTRO_FADE_TIME);

            s_TransitionActions.QAction(m_LabelLevel,
                new Translate((LIST_ORIGIN + new Vector2(LIST_COLUMN_LEVEL, LIST_HEADERS_VERT_OFFSET)) + invisibleYOffset,
                              new SmoothStep()), null, OUTRO_SLIDE_TIME);

            s_TransitionActions.QKill(m_LabelLevel, 0.25);
            

            s_TransitionActions.QAction(s_Background,
                new FadeAlpha(0.0f), null, OUTRO_FADE_TIME);

            s_TransitionActions.QAction(s_Background,
                new Translate(invisibleYOffset, new SmoothStep()),
                null, OUTRO_SLIDE_TIME);

            // The background is killed only after QSync, behind its fade and slide on the queue.
            s_TransitionActions.QSync();
            s_TransitionActions.QKill(s_Background);

            // Row entities are killed directly rather than through the queue.
            foreach (var entry in m_Entries)
                entry.ShutDown();
        }

        public override string GetProfilingName()
        {
            return "HighScores";
        }

        #endregion

        #region Class definitions

        /// <summary>
        /// One table row. It creates three text entities and, for a new record, a highlight bar,
        /// all at alpha 0 until Init fades them in. Only the entity ids are kept.
        /// </summary>
        private class Entry
        {
            public Entry(int index, LocalData.HighScoreRecord record, bool isNew)
            {
                Index = index;
                var textColor = isNew ? TEXT_COLOR_NEW : TEXT_COLOR_NORMAL;

                var gamertagTextEntity = Entity.Create();
                GamertagTextId = gamertagTextEntity.Id;
                gamertagTextEntity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                gamertagTextEntity.TextObject.FontName = "SpriteFonts/Pescadero";
                gamertagTextEntity.TextObject.Justification = TextObject.JustificationType.MiddleLeft;
                gamertagTextEntity.TextObject.Text = record.Gamertag;
                gamertagTextEntity.TextObject.ZOrder = 0.4f;
                gamertagTextEntity.Scale = LIST_TEXT_SCALE;
                gamertagTextEntity.TextObject.TextColor = textColor;
                gamertagTextEntity.TextObject.Alpha = 0f;

                var scoreTextEntity = Entity.Create();
                ScoreTextId = scoreTextEntity.Id;
                scoreTextEntity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                scoreTextEntity.TextObject.FontName = "SpriteFonts/Pescadero";
                scoreTextEntity.TextObject.Justification = TextObject.JustificationType.MiddleRight;
                // The invariant culture keeps the number format the same under every system
                // locale.
                scoreTextEntity.TextObject.Text = record.Score.ToString(CultureInfo.InvariantCulture);
                scoreTextEntity.TextObject.ZOrder = 0.4f;
                scoreTextEntity.Scale = LIST_TEXT_SCALE;
                scoreTextEntity.TextObject.TextColor = textColor;
                scoreTextEntity.TextObject.Alpha = 0f;

                var levelTextEntity = Entity.Create();
                LevelTextId = levelTextEntity.Id;
                levelTextEntity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                levelTextEntity.TextObject.FontName = "SpriteFonts/Pescadero";
                levelTextEntity.TextObject.Justification = TextObject.JustificationType.MiddleRight;
                levelTextEntity.TextObject.Text = record.LevelReached.ToString(CultureInfo.InvariantCulture);
                levelTextEntity.TextObject.ZOrder = 0.4f;
                levelTextEntity.Scale = LIST_TEXT_SCALE;
                levelTextEntity.TextObject.TextColor = textColor;
                levelTextEntity.TextObject.Alpha = 0f;

                if (isNew)
                {
                    // Create the "new-high-score" bar.
                    var newBg = Entity.Create();
                    NewBarId = newBg.Id;
                    newBg.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                    newBg.Drawable.IsDiffuseMapped = true;
                    newBg.Drawable.DiffuseMapName = "Textures/UI/HighScoresNewBar";
                    newBg.Drawable.GlowCoefficient = 0f;
                    newBg.Drawable.GlowMapName = newBg.Drawable.DiffuseMapName;
                    newBg.Drawable.IsGlowMapped = true;
                    newBg.Drawable.IsLit = false;
                    newBg.Drawable.IsNormalMapped = false;
                    newBg.Drawable.ZOrder = 0.4f;
                    newBg.Drawable.EmitGodRays = false;
                    newBg.Drawable.ModulationColor = Color.White;
                    newBg.Drawable.Alpha = 0f;
                    newBg.Scale = LIST_NEWBAR_SCALE;
                }
                else
                {
                    // 0 marks a row with no bar; ShutDown still passes it to Entity.Kill along
                    // with the other ids.
                    NewBarId = 0;
                }
            }

            public void ShutDown()
            {
                Entity.Kill(GamertagTextId);
                Entity.Kill(ScoreTextId);
                Entity.Kill(LevelTextId);
                Entity.Kill(NewBarId);
            }

            public uint GamertagTextId { get; private set; }
            public uint ScoreTextId { get; private set; }
            public uint LevelTextId { get; private set; }
            public uint NewBarId { get; private set; }

            public int Index { get; private set; }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Pairs a record with a flag that is true only for records added by the current
        /// EarnedHighScore call.
        /// </summary>
        private class SortableRecord : IComparable<SortableRecord>
        {
            public LocalData.HighScoreRecord HighScoreRecord;
            public bool JustEarned;

            public SortableRecord(LocalData.HighScoreRecord rec, bool justEarned)
            {
                HighScoreRecord = rec;
                JustEarned = justEarned;
            }

            public SortableRecord(LocalData.HighScoreRecord rec)
                : this(rec, false) { }

            /// <summary>
            /// Returns other minus this, so higher scores sort first. Comparing a 500 record with
            /// an 800 one gives 300, placing the 500 after it. List.Sort is not stable, so equal
            /// scores may come out in any order.
            /// </summary>
            public int CompareTo(SortableRecord other)
            {
                return other.HighScoreRecord.Score - HighScoreRecord.Score;
            }
        }

        private uint m_LabelGamertag;
        private uint m_LabelScore;
        private uint m_LabelLevel;
        private List<Entry> m_Entries;
        private static uint s_Background;
        /// <summary>
        /// Shared across instances; Init and ShutDown each abort it before queuing new animations.
        /// </summary>
        private static ActionQueue s_TransitionActions;

        /// <summary>
        /// Pad whose B or Back button leaves the screen.
        /// </summary>
        private int m_PlayerIndex;
        private bool m_Active;

        private IEnumerable<int> m_NewlyEarnedIndices;

        #endregion

        #region Layout constants

        private const double BG_FADE_TIME = 0.125;
        private const double BG_SLIDE_TIME = 0.25;

        private const double ENTRY_FADE_DELAY = 0.25;
        private const double ENTRY_FADE_DURATION = 0.25;

        private const double LABELS_FADE_DELAY = 0.25;
        private const double LABELS_FADE_DURATION = 0.125;

        private const double OUTRO_FADE_TIME = 0.25;
        private const double OUTRO_SLIDE_TIME = 0.50;

        /// <summary>
        /// Row spacing and the bar size are derived from pixel sizes converted to game units.
        /// </summary>
        private static readonly float LIST_ROW_HEIGHT
            = Gameplay.PixelsToOurUnits(30.75f);
        private static readonly Vector2 LIST_ORIGIN
            = new Vector2(-3.5f, 1.75f);
        private static readonly Vector2 LIST_TEXT_SCALE = 0.35f*Vector2.One;
        private static readonly Vector2 LIST_HEADER_SCALE = 0.5f*Vector2.One;
        private static readonly Vector2 LIST_NEWBAR_SCALE
            = Gameplay.ComputeScaleFromTexelSize(616, 29);
        /// <summary>
        /// Half the bar's scaled width added to a fixed pixel offset converted to game units.
        /// </summary>
        private static readonly float LIST_NEWBAR_XPOS
            = LIST_NEWBAR_SCALE.X*0.5f + Gameplay.PixelsToOurUnits(-304f);

        private const float LIST_COLUMN_GAMERTAG = 0f;
        private const float LIST_COLUMN_LEVEL = 7.1f;
        private const float LIST_COLUMN_SCORE = 5.85f;
        private const float LIST_HEADERS_VERT_OFFSET = 0.25f;

        public static readonly Color TEXT_COLOR_NORMAL
            = (Color) Colors.MenuChoiceNormal;
        public static readonly Color TEXT_COLOR_NEW
            = (Color) Colors.NewHighScoreText;

        /// <summary>
        /// Caps the list saved by EarnedHighScore and sets the initial capacity of the row list.
        /// </summary>
        public const int NUM_RECORDED_SCORES = 10;
        #endregion
    }
}
