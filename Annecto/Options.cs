/*
 * Options menu game state offering screen calibration, a tutorial replay and a way back. Init
 * builds the three choices and calls Wake, which creates any missing background, bracket and label
 * entities and queues a staggered fade-in on the shared UI action queue. Sleep queues the reverse:
 * the bracket and labels fade out and are killed, then the background follows, and ShutDown reuses
 * this same path. Each Update handles back input, moves the selection by key, d-pad or thumbstick
 * with auto-repeat, eases the bracket toward the selected row and runs the chosen action on Enter
 * or A. Transition state lives in m_TransitionActions, which is aborted and replaced on each Wake
 * and Sleep so that overlapping transitions do not compete.
 */
#region

using System;
using System.Collections.Generic;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using Action = System.Action;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

#endregion

namespace Annecto
{
    internal class Options : GameState
    {
        // Other
        public Options(int playerIndex)
        {
            // The player index selects which gamepad is read and is passed on to the calibration
            // screen.
            m_PlayerIndex = playerIndex;
        }

        protected override void Init()
        {
            // Zeroed so the first thumbstick push moves the selection at once instead of waiting
            // for the repeat delay.
            m_CursorHeldTime = new TimeSpan(0);
            m_CursorTimeSinceLastRepeat = new TimeSpan(0);

            m_Choices = new List<MenuChoice>();

            // Passing m_Choices.Count as the index makes each choice's index equal its list
            // position, which fixes its row position and matches m_SelectedIndex.
            m_Choices.Add(new MenuChoice("Calibrate Screen", m_Choices.Count, DoCalibrateScreen));
            m_Choices.Add(new MenuChoice("Replay Tutorial", m_Choices.Count, DoTutorial));
            m_Choices.Add(new MenuChoice("Back", m_Choices.Count, DoBack));

            // The first showing goes through the same creation and fade-in path as every later
            // Wake.
            Wake();
        }

        protected override void Wake()
        {
            // Create screen
            if (Entity.Find(m_Background) == null)
            {
                Entity e = Entity.Create();
                e.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                e.Drawable.DiffuseMapName = "Textures/UI/options";
                e.Drawable.IsGlowMapped = true;
                e.Drawable.GlowMapName = "Textures/UI/options";
                e.Drawable.GlowCoefficient = 0.00f;
                e.Drawable.IsNormalMapped = false;
                // Starts fully transparent so the queued FadeAlpha brings it in.
                e.Drawable.Alpha = 0.0f;
                e.Drawable.EmitGodRays = true;
                e.Drawable.CrepuscularAttenuation = 0.0f;
                e.Scale = Gameplay.ComputeScaleFromTexelSize(350, 565);
                e.Position = Vector2.Zero;
                e.Drawable.ZOrder = 0.20f;
                m_Background = e.Id;
            }
            if (Entity.Find(m_Bracket) == null)
            {
                Entity e = Entity.Create();
                e.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                e.Drawable.DiffuseMapName = "Textures/UI/BracketSmallMenu";
                e.Drawable.IsGlowMapped = true;
                e.Drawable.GlowMapName = "Textures/UI/BracketSmallMenu";
                e.Drawable.GlowCoefficient = 0.00f;
                e.Drawable.IsNormalMapped = false;
                e.Drawable.Alpha = 0.0f;
                e.Drawable.EmitGodRays = true;
                e.Drawable.CrepuscularAttenuation = 0.0f;
                e.Scale = Gameplay.ComputeScaleFromTexelSize(264, 60);
                // The bracket starts at the first row; Update then eases it to the selected row.
                e.Position = MenuChoice.ORIGIN + BRACKET_OFFSET;
                e.Drawable.ZOrder = 0.50f;
                m_Bracket = e.Id;
            }

            foreach (MenuChoice choice in m_Choices)
            {
                // The MenuChoice objects, with their labels and actions, outlive their entities,
                // so only the text entity is recreated.
                if (!choice.IsAlive)
                {
                    choice.CreateEntity();
                }
            }

            if (m_TransitionActions != null)
            {
                // Stops any fade or kill still pending from an earlier transition so it cannot act
                // on the new entities.
                m_TransitionActions.Abort();
            }
            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            m_TransitionActions.QAction(m_Background, new FadeAlpha(1f), null, 0.25);
            // Labels are staggered by 0.1 s; with three choices they start at 0.25, 0.35 and 0.45
            // s and each fades over 0.125 s.
            for (int i = 0; i < m_Choices.Count; i++)
            {
                double delay = i * 0.100;

                FadeText fade = new FadeText(1f);
                m_TransitionActions.QAction(m_Choices[i].EntityId, fade, 0.25 + delay, CHOICE_FADE_DURATION);
            }

            // Starts after the last label has finished: 0.25 + 3 * 0.1 + 0.125 = 0.675 s with
            // three choices.
            m_TransitionActions.QAction(m_Bracket, new FadeAlpha(1f), 0.25 + (m_Choices.Count * 0.100) + CHOICE_FADE_DURATION, CHOICE_FADE_DURATION);
        }

        private void DoCalibrateScreen()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            Push(new ScreenRectState(m_PlayerIndex));
        }

        private void DoBack()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
            Pop();
        }

        /// <summary>
        /// Marks every lesson for replay, then unwinds the state stack to the main menu and starts
        /// a single-player game.
        /// </summary>
        private void StartTutorial()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");

            // Reset tutorials back to beginning
            for (int i = 0; i < LocalData.Data.Lessons.Length; i++)
            {
                LocalData.Data.Lessons[i].State = LocalData.TutorialState.Replay;
            }

            DaldeDex.GameState.PopTo<MainMenu>();
            DaldeDex.GameState.Push(new InGame(Gameplay.Mode.SinglePlayer));
        }

        private void DoTutorial()
        {
            // The tutorial needs a signed-in primary player; otherwise the sign-in guide opens
            // with one pane and without requiring an online profile.
            if (Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex) == null)
            {
                Guide.ShowSignIn(1, false);
                // The queued check starts the tutorial only if a gamer is signed in by the time it
                // runs, so cancelling sign-in leaves the menu open.
                Gameplay.UiActions.QFunc(() =>
                    {
                        if (Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex) != null)
                        {
                            StartTutorial();
                        }
                    });
            }
            else
            {
                StartTutorial();
            }
        }

        private void MoveSelectionUp()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");

            m_SelectedIndex--;
            // Wraps from the top row to the bottom row.
            if (m_SelectedIndex < 0)
            {
                m_SelectedIndex = m_Choices.Count - 1;
            }
        }

        private void MoveSelectionDown()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");

            m_SelectedIndex++;
            // Wraps from the bottom row back to row 0; with three choices, 2 becomes 0.
            m_SelectedIndex %= m_Choices.Count;
        }

        protected override void Update(GameTime gameTime)
        {
            if (Gameplay.IsTriggered(Keys.Escape) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.B) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");

                Pop();
            }
            if (Gameplay.IsTriggered(Keys.Up) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadUp))
            {
                MoveSelectionUp();
            }
            if (Gameplay.IsTriggered(Keys.Down) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.DPadDown))
            {
                MoveSelectionDown();
            }

            GamePadState pad = GamePad.GetState((PlayerIndex)m_PlayerIndex);
            Vector2 dir = pad.ThumbSticks.Left;
            float mag = dir.Length();

            // Stick magnitude inside 0.1 counts as released.
            if (mag > CURSOR_DEADZONE_RADIUS)
            {
                double heldSeconds = m_CursorHeldTime.TotalSeconds;
                // A zero held time means this is the first frame of the push, so the selection
                // moves once at once.
                if (heldSeconds == 0.0)
                {
                    Vector2 unitDir = dir / mag;
                    // Positive Y is up on the thumbstick; any other Y moves down.
                    if (unitDir.Y > 0)
                        MoveSelectionUp();
                    else
                        MoveSelectionDown();
                }
                else if (heldSeconds > CURSOR_REPEAT_DELAY)
                {
                    double repeatSeconds = m_CursorTimeSinceLastRepeat.TotalSeconds;
                    // Zero means the first repeat after the 0.5 s delay, which fires at once;
                    // after that a move fires whenever more than 0.125 s has built up since the
                    // last one.
                    if (repeatSeconds == 0.0 || repeatSeconds > CURSOR_REPEAT_PERIOD)
                    {
                        Vector2 unitDir = dir / mag;
                        if (unitDir.Y > 0)
                            MoveSelectionUp();
                        else
                            MoveSelectionDown();

                        // Reset before the frame's time is added, so the next interval is measured
                        // from this move.
                        if (repeatSeconds > 0.0)
                            m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                    }
                    m_CursorTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                }
                m_CursorHeldTime += gameTime.ElapsedGameTime;
            }
            else
            {
                // Letting go resets both timers, so the next push acts like a fresh tap.
                m_CursorHeldTime = new TimeSpan(0);
                m_CursorTimeSinceLastRepeat = new TimeSpan(0);
            }

            // Animate cursor
            Entity bracket = Entity.Find(m_Bracket);
            if (bracket != null)
            {
                // Target row position uses the same vertical spacing as the MenuChoice rows.
                Vector2 newPos = new Vector2(0.0f, MenuChoice.ORIGIN.Y - MenuChoice.VERT_SPACE * m_SelectedIndex) + BRACKET_OFFSET;
                // Covers a quarter of the remaining distance each update, so the bracket eases in
                // rather than jumping.
                bracket.Position = Vector2.Lerp(bracket.Position, newPos, 0.25f);
            }

            if (Gameplay.IsTriggered(Keys.Enter) || Gameplay.IsTriggered(m_PlayerIndex, Buttons.A))
            {
                // Runs after any movement in the same frame, so it acts on the updated selection.
                m_Choices[m_SelectedIndex].OnChoose();
            }
        }

        protected override void Sleep()
        {
            // Sleep only runs after Wake has created the queue, since Init calls Wake.
            m_TransitionActions.Abort();

            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            double delay = 0.100;

            m_TransitionActions.QAction(m_Bracket, new FadeAlpha(0f), 0.0, CHOICE_FADE_DURATION);
            m_TransitionActions.QKill(m_Bracket, CHOICE_FADE_DURATION);

            // Labels fade bottom to top: with three choices, indices 2, 1 and 0 start at 0, 0.1
            // and 0.2 s, and each is killed when its 0.125 s fade ends.
            for (int i = m_Choices.Count - 1; i >= 0; i--)
            {
                double choiceDelay = (m_Choices.Count - (i + 1)) * delay;

                FadeText fade = new FadeText(0f);
                m_TransitionActions.QAction(m_Choices[i].EntityId, fade, choiceDelay, CHOICE_FADE_DURATION);
                m_TransitionActions.QKill(m_Choices[i].EntityId, choiceDelay + CHOICE_FADE_DURATION);
            }

            // The background fade is queued after this sync so it follows the bracket and label
            // stages.
            m_TransitionActions.QSync();

            m_TransitionActions.QAction(m_Background, new FadeAlpha(0f), null, 0.25);

            m_TransitionActions.QSync();
            // The background is killed only after its fade, behind a second sync.
            m_TransitionActions.QKill(m_Background);
        }

        protected override void ShutDown()
        {
            // Shutting down plays the same fade-out and kill sequence as going to sleep.
            Sleep();
        }

        // Other
        public override string GetProfilingName()
        {
            return "Options";
        }

        // Members
        public static readonly Vector2 BRACKET_OFFSET = -Vector2.UnitX * 2.00f * 0.0125f;

        /// <summary>
        /// A menu row: the label and action persist, while its text entity can be killed and
        /// recreated with CreateEntity.
        /// </summary>
        private class MenuChoice
        {
            public const float SCALE = 0.6f;
            public const float VERT_SPACE = 1.2f;
            public static readonly Vector2 ORIGIN = new Vector2(0.0f, 1.6f);

            private int m_Index;

            public MenuChoice(string label, int index, Action onChoose)
            {
                m_Index = index;
                Label = label;
                OnChoose = onChoose;

                CreateEntity();
            }

            public bool IsAlive
            {
                get { return Entity.Find(EntityId) != null; }
            }

            public void CreateEntity()
            {
                Entity entity = Entity.Create();
                // Rows step down by VERT_SPACE from ORIGIN: index 0 at Y 1.6, index 1 at 0.4,
                // index 2 at -0.8.
                entity.Position = ORIGIN - Vector2.UnitY * VERT_SPACE * m_Index;
                entity.Scale = new Vector2(SCALE);
                entity.Attach(new TextObject(Graphics.DrawLayerType.HUDLayer));
                entity.TextObject.Justification = TextObject.JustificationType.MiddleRight;
                entity.TextObject.TextColor = Colors.MenuChoiceNormal;
                entity.TextObject.ZOrder = 0.30f;
                entity.TextObject.FontName = "SpriteFonts/Pescadero";
                // Starts invisible; Wake's FadeText brings it in.
                entity.TextObject.Alpha = 0f;
                entity.TextObject.Text = Label;
                EntityId = entity.Id;
            }

            public string Label { get; private set; }
            public uint EntityId { get; private set; }
            public Action OnChoose;
        }

        /// <summary>
        /// Seconds that each label or bracket fade lasts, in both directions.
        /// </summary>
        private const double CHOICE_FADE_DURATION = 0.125;

        /// <summary>
        /// Seconds the stick must be held before auto-repeat starts.
        /// </summary>
        private const double CURSOR_REPEAT_DELAY = 0.50;
        /// <summary>
        /// Seconds between repeated moves while the stick stays held.
        /// </summary>
        private const double CURSOR_REPEAT_PERIOD = 0.125;
        private const float CURSOR_DEADZONE_RADIUS = 0.1f;
        private const float CURSOR_TAP_THRESHOLD = 0.1f;

        private List<MenuChoice> m_Choices;
        /// <summary>
        /// Not reset by Wake, so the selection stays the same after returning from a pushed state.
        /// </summary>
        private int m_SelectedIndex;
        private int m_PlayerIndex;
        /// <summary>
        /// Entity ids start at 0 before Wake first creates the entities.
        /// </summary>
        private uint m_Background = 0;
        private uint m_Bracket = 0;
        private ActionQueue m_TransitionActions;
        /// <summary>
        /// Time the stick has been outside the deadzone, which drives the repeat delay.
        /// </summary>
        private TimeSpan m_CursorHeldTime;
        private TimeSpan m_CursorTimeSinceLastRepeat;
    }
}
