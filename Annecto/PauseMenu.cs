/*
 * Runs a five-entry pause menu (Resume, Spellbook, High Scores, Options, Quit) driven by one
 * player's pad or the keyboard. Each MenuChoice owns a text entity and a callback. PauseMenu owns
 * a background, a selection bracket and one transition queue shared by Wake and Sleep. Wake, which
 * Init also calls, builds any entity that no longer exists and animates them in: background first,
 * then the choices one after another, then the bracket. Sleep runs the reverse and kills every
 * entity, which is why Wake checks each one before building it. Update moves the selection with
 * wrap-around, including delayed auto-repeat on the left stick, slides the bracket toward the
 * selected row and invokes the chosen callback.
 */
using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Annecto
{
    internal class PauseMenu : GameState
    {
        /// <summary>
        /// Serves as both the fade and the move time for the background, and as the base delay
        /// before the choices fade in.
        /// </summary>
        private const double BACKGROUND_MOVE_DURATION = 0.25;
        private const double CHOICE_FADE_DURATION = 0.125;
        /// <summary>
        /// Gap between successive choices; with five choices the last one starts 4 × 0.05 = 0.2
        /// seconds after the first.
        /// </summary>
        private const double CHOICE_STAGGER_TIME = 0.05;
        /// <summary>
        /// A stick held past 0.5 seconds starts repeating moves, one every 0.125 seconds.
        /// </summary>
        private const double CURSOR_REPEAT_DELAY = 0.5;
        private const double CURSOR_REPEAT_PERIOD = 0.125;
        /// <summary>
        /// The stick vector must be longer than this to count as held.
        /// </summary>
        private const float CURSOR_DEADZONE_RADIUS = 0.1f;
        private const float CURSOR_TAP_THRESHOLD = 0.1f;

        /// <summary>
        /// Shifts the bracket 2 × 0.0125 = 0.025 units to the left of the choice positions.
        /// </summary>
        public static readonly Vector2 BRACKET_OFFSET = -Vector2.UnitX * 2f * 0.0125f;
        private static readonly Vector2 BACKGROUND_SCALE = Gameplay.ComputeScaleFromTexelSize(350, 565);
        private static readonly Vector2 BACKGROUND_REST_POSITION = Vector2.Zero;
        private static readonly Vector2 BACKGROUND_HIDE_POSITION = Vector2.Zero;

        /// <summary>
        /// Update reads this list by m_SelectedIndex, so each index passed to MenuChoice must match
        /// its position in the list.
        /// </summary>
        private List<MenuChoice> m_Choices;
        /// <summary>
        /// Starts at 0 (Resume). Wake never resets it, so the selection survives a Sleep and Wake.
        /// </summary>
        private int m_SelectedIndex;
        private int m_PlayerIndex;
        private IEnumerable<Player> m_PlayersInGame;
        private System.TimeSpan m_CursorHeldTime;
        private System.TimeSpan m_CursorTimeSinceLastRepeat;
        private uint m_Background;
        private uint m_Bracket;
        private ActionQueue m_TransitionActions;

        public PauseMenu(int playerIndex, IEnumerable<Player> playersInGame)
        {
            m_PlayerIndex = playerIndex;
            m_PlayersInGame = playersInGame;
        }

        protected override void Init()
        {
            m_CursorHeldTime = System.TimeSpan.Zero;
            // Wake calls Abort on this queue, so it must exist before Init calls Wake.
            m_TransitionActions = new ActionQueue();

            m_Choices = new List<MenuChoice>();
            // Each MenuChoice constructor already creates its text entity.
            m_Choices.Add(new MenuChoice("Resume", 0, DoResume));
            m_Choices.Add(new MenuChoice("Spellbook", 1, DoSpellbook));
            m_Choices.Add(new MenuChoice("High Scores", 2, DoHighScores));
            m_Choices.Add(new MenuChoice("Options", 3, DoOptions));
            m_Choices.Add(new MenuChoice("Quit", 4, DoQuit));

            // Wake builds the background and bracket and starts the opening animation.
            Wake();
        }

        private void DoResume()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
            // B, Start and Back in Update take this same route.
            GameState.Pop();
        }

        private void DoSpellbook()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new Spellbook(m_PlayerIndex));
        }

        private void DoHighScores()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new HighScores(m_PlayerIndex));
        }

        private void DoOptions()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new Options(m_PlayerIndex));
        }

        private void DoQuit()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            // ConfirmQuit receives the same player list so LeaveGame can check high scores.
            GameState.Push(new ConfirmQuit(m_PlayerIndex, m_PlayersInGame));
        }

        protected override void Wake()
        {
            // Sleep kills the background, so it is rebuilt here on every return.
            if (Entity.Find(m_Background) == null)
            {
                Entity background = Entity.Create();
                background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                background.Drawable.DiffuseMapName = "Textures/UI/pausemenu";
                background.Drawable.IsGlowMapped = true;
                background.Drawable.GlowMapName = "Textures/UI/pausemenu";
                background.Drawable.GlowCoefficient = 0f;
                background.Drawable.IsNormalMapped = false;
                background.Drawable.Alpha = 0f;
                background.Drawable.EmitGodRays = true;
                background.Drawable.CrepuscularAttenuation = 0f;
                background.Scale = BACKGROUND_SCALE;
                background.Position = BACKGROUND_HIDE_POSITION;
                background.Drawable.ZOrder = 0.2f;
                m_Background = background.Id;
            }

            if (Entity.Find(m_Bracket) == null)
            {
                Entity bracket = Entity.Create();
                bracket.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                bracket.Drawable.DiffuseMapName = "Textures/UI/BracketSmallMenu";
                bracket.Drawable.IsGlowMapped = true;
                bracket.Drawable.GlowMapName = "Textures/UI/BracketSmallMenu";
                bracket.Drawable.GlowCoefficient = 0f;
                bracket.Drawable.IsNormalMapped = false;
                bracket.Drawable.Alpha = 0f;
                bracket.Drawable.EmitGodRays = true;
                bracket.Drawable.CrepuscularAttenuation = 0f;
                bracket.Scale = Gameplay.ComputeScaleFromTexelSize(264, 60);
                // Starts at the first row; Update then slides it to the selected row.
                bracket.Position = MenuChoice.ORIGIN + BRACKET_OFFSET;
                bracket.Drawable.ZOrder = 0.5f;
                m_Bracket = bracket.Id;
            }

            foreach (MenuChoice choice in m_Choices)
            {
                // The IsAlive check means choices whose entity still exists are not created twice.
                if (!choice.IsAlive)
                {
                    choice.CreateEntity();
                }
            }

            // Aborting first stops the kills that Sleep queued from running alongside the new
            // fade-in.
            m_TransitionActions.Abort();
            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions, null);

            m_TransitionActions.QAction(m_Background, new FadeAlpha(1f), null, BACKGROUND_MOVE_DURATION);
            m_TransitionActions.QAction(m_Background, new Translate(BACKGROUND_REST_POSITION, new SineDown()), null, BACKGROUND_MOVE_DURATION);

            for (int i = 0; i < m_Choices.Count; i++)
            {
                // For i = 4 the fade starts at 0.25 + 0.2 = 0.45 seconds and finishes at 0.575.
                double stagger = i * CHOICE_STAGGER_TIME;
                m_TransitionActions.QAction(m_Choices[i].EntityId, new FadeText(1f), BACKGROUND_MOVE_DURATION + stagger, CHOICE_FADE_DURATION);
            }

            // Delay is 0.25 + 5 × 0.05 + 0.125 = 0.625 seconds, after the last choice has finished
            // fading at 0.575.
            m_TransitionActions.QAction(m_Bracket, new FadeAlpha(1f), BACKGROUND_MOVE_DURATION + m_Choices.Count * CHOICE_STAGGER_TIME + CHOICE_FADE_DURATION, CHOICE_FADE_DURATION);
        }

        private void MoveSelectionUp()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            m_SelectedIndex--;
            // Wraps from the top row to the last one (index 4).
            if (m_SelectedIndex < 0)
            {
                m_SelectedIndex = m_Choices.Count - 1;
            }
        }

        private void MoveSelectionDown()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            m_SelectedIndex++;
            // Wraps from 4 back to 0.
            m_SelectedIndex %= m_Choices.Count;
        }

        protected override void Update(GameTime gameTime)
        {
            // No return follows, so the rest of Update still runs this frame after the pop.
            if (Gameplay.IsTriggered(m_PlayerIndex, Buttons.B) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.Start) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
            {
                DoResume();
            }

            if (Gameplay.IsTriggered(Keys.Up) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadUp))
            {
                MoveSelectionUp();
            }

            if (Gameplay.IsTriggered(Keys.Down) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadDown))
            {
                MoveSelectionDown();
            }

            // The stick is read directly because auto-repeat depends on how long it has been held.
            Vector2 stick = GamePad.GetState((PlayerIndex)m_PlayerIndex).ThumbSticks.Left;
            float stickLength = stick.Length();
            if (stickLength > CURSOR_DEADZONE_RADIUS)
            {
                double heldSeconds = m_CursorHeldTime.TotalSeconds;
                // Held time is still zero on the first frame past the deadzone, so one move
                // happens at once.
                if (heldSeconds == 0d)
                {
                    Vector2 direction = stick / stickLength;
                    // Only the sign of Y matters: a diagonal push counts as vertical, and Y of
                    // exactly 0 moves down.
                    if (direction.Y > 0f)
                    {
                        MoveSelectionUp();
                    }
                    else
                    {
                        MoveSelectionDown();
                    }
                }
                else if (heldSeconds > CURSOR_REPEAT_DELAY)
                {
                    double sinceLastRepeat = m_CursorTimeSinceLastRepeat.TotalSeconds;
                    // On the first frame past the delay the counter is zero, so a repeat fires at
                    // once. After that a repeat fires each time the counter passes 0.125.
                    if (sinceLastRepeat == 0d || sinceLastRepeat > CURSOR_REPEAT_PERIOD)
                    {
                        Vector2 direction = stick / stickLength;
                        if (direction.Y > 0f)
                        {
                            MoveSelectionUp();
                        }
                        else
                        {
                            MoveSelectionDown();
                        }

                        // The counter is reset only after it has grown. Either way, this frame's
                        // time is added just below.
                        if (sinceLastRepeat > 0d)
                        {
                            m_CursorTimeSinceLastRepeat = System.TimeSpan.Zero;
                        }
                    }
                    m_CursorTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                }
                // Added after the checks, so the first held frame sees zero.
                m_CursorHeldTime += gameTime.ElapsedGameTime;
            }
            else
            {
                // Releasing the stick resets both timers, so the next push moves at once.
                m_CursorHeldTime = System.TimeSpan.Zero;
                m_CursorTimeSinceLastRepeat = System.TimeSpan.Zero;
            }

            Entity bracket = Entity.Find(m_Bracket);
            if (bracket != null)
            {
                // Row y is 2.4 − 0.96 × index; for index 2 that gives 0.48. x is the background's
                // rest x plus the bracket offset.
                Vector2 target = new Vector2(BACKGROUND_REST_POSITION.X, MenuChoice.ORIGIN.Y - MenuChoice.VERT_SPACE * m_SelectedIndex) + BRACKET_OFFSET;
                // Covers a quarter of the remaining distance each frame, so the glide speed
                // depends on frame rate.
                bracket.Position = Vector2.Lerp(bracket.Position, target, 0.25f);
            }

            if (Gameplay.IsTriggered(Keys.Enter) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.A))
            {
                // Runs after the moves, so a move and a confirm in the same frame choose the new
                // row.
                m_Choices[m_SelectedIndex].OnChoose();
            }
        }

        protected override void Sleep()
        {
            m_TransitionActions.Abort();
            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions, null);

            // 5 × 0.05 + 0.125 = 0.375 seconds, after Resume, the last choice to fade, finishes at
            // 0.2 + 0.125 = 0.325.
            double backgroundDelay = m_Choices.Count * CHOICE_STAGGER_TIME + CHOICE_FADE_DURATION;

            m_TransitionActions.QAction(m_Bracket, new FadeAlpha(0f), 0d, CHOICE_FADE_DURATION);
            // The kill's delay equals the fade's duration, so the bracket is removed once it is
            // invisible.
            m_TransitionActions.QKill(m_Bracket, CHOICE_FADE_DURATION);

            // Runs in reverse: Quit fades first with no delay and Resume last, delayed (5 − 0 − 1)
            // × 0.05 = 0.2 seconds.
            for (int i = m_Choices.Count - 1; i >= 0; i--)
            {
                double stagger = (m_Choices.Count - i - 1) * CHOICE_STAGGER_TIME;
                m_TransitionActions.QAction(m_Choices[i].EntityId, new FadeText(0f), stagger, CHOICE_FADE_DURATION);
                m_TransitionActions.QKill(m_Choices[i].EntityId, stagger + CHOICE_FADE_DURATION);
            }

            m_TransitionActions.QAction(m_Background, new FadeAlpha(0f), backgroundDelay, BACKGROUND_MOVE_DURATION);
            m_TransitionActions.QAction(m_Background, new Translate(BACKGROUND_HIDE_POSITION, new SmoothStep()), backgroundDelay, BACKGROUND_MOVE_DURATION);
            // The sync keeps the background kill until after its fade and move.
            m_TransitionActions.QSync();
            m_TransitionActions.QKill(m_Background, null);
        }

        protected override void ShutDown()
        {
            // Shutdown plays the same closing animation as Sleep.
            Sleep();
        }

        public override string GetProfilingName()
        {
            return "PauseMenu";
        }

        /// <summary>
        /// Holds a label, a row index, a callback and the id of the text entity drawn for it.
        /// </summary>
        private class MenuChoice
        {
            public const float SCALE = 0.6f;
            public const float VERT_SPACE = 0.96f;

            public static readonly Vector2 ORIGIN = new Vector2(0f, 2.4f);

            /// <summary>
            /// Sets the row: y = 2.4 − 0.96 × index, so index 4 sits at −1.44.
            /// </summary>
            private int m_Index;
            /// <summary>
            /// Public so that Update can invoke it for the selected row.
            /// </summary>
            public System.Action OnChoose;

            public MenuChoice(string label, int index, System.Action onChoose)
            {
                m_Index = index;
                Label = label;
                OnChoose = onChoose;
                // Built at construction; Wake rebuilds it after Sleep kills it.
                CreateEntity();
            }

            public bool IsAlive
            {
                // Alive means only that the current entity can still be found.
                get { return Entity.Find(EntityId) != null; }
            }

            public void CreateEntity()
            {
                Entity entity = Entity.Create();
                entity.Position = ORIGIN - Vector2.UnitY * VERT_SPACE * m_Index;
                entity.Scale = new Vector2(SCALE);
                entity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                entity.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                entity.TextObject.TextColor = (Color)Colors.MenuChoiceNormal;
                entity.TextObject.ZOrder = 0.3f;
                entity.TextObject.FontName = "SpriteFonts/Pescadero";
                // Invisible at first; the FadeText that Wake queues raises it to 1.
                entity.TextObject.Alpha = 0f;
                entity.TextObject.Text = Label;
                // Replaced on every rebuild, so later lookups and queued actions target the newest
                // entity.
                EntityId = entity.Id;
            }

            public string Label { get; private set; }

            public uint EntityId { get; private set; }
        }
    }
}
