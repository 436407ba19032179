/*
 * Runs the title menu: a background image, seven text choices and a selection bracket, each an
 * entity looked up again by id. Init builds the choices and calls Wake, which recreates any entity
 * a previous Sleep killed and queues a fade-in on a fresh action queue placed in the shared UI
 * queue. Update reads the keyboard, the D-pad and the left thumbstick to move a wrapping selection
 * index. It also eases the bracket toward that row and runs the chosen row's callback on Enter or
 * A. Sleep, also used by ShutDown, aborts the fade-in and queues a fade-out that kills every
 * entity, so Wake must rebuild them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Control;
using DaldeDex.Logic;
using Annecto;

namespace Annecto
{
    internal class MainMenu : GameState
    {
        /// <summary>
        /// One menu row: its label, the text entity that shows it and the callback run when it is
        /// chosen. Its index sets both its vertical place and its slot in m_Choices.
        /// </summary>
        private class MenuChoice
        {
            public static readonly Vector2 ORIGIN = new Vector2(0, 2.2f);

            public const float SCALE = 0.6f;
            public const float VERT_SPACE = 0.63f;

            public String Label { get; private set; }
            /// <summary>
            /// Id of the current text entity; CreateEntity replaces it after the old one has been
            /// killed.
            /// </summary>
            public uint EntityId { get; private set; }

            private int m_Index;

            public System.Action OnChoose;

            public MenuChoice(String label, int index, System.Action onChoose)
            {
                this.m_Index = index;
                this.Label = label;
                this.OnChoose = onChoose;

                CreateEntity();
            }

            /// <summary>
            /// False once the entity has been killed, as Sleep does, which tells Wake to call
            /// CreateEntity again.
            /// </summary>
            public bool IsAlive { get { return Entity.Find(EntityId) != null; } }

            public void CreateEntity()
            {
                Entity entity = Entity.Create();
                // Rows step down by VERT_SPACE from ORIGIN: index 3 sits at y = 2.2 - 3 × 0.63 =
                // 0.31.
                entity.Position = ORIGIN - Vector2.UnitY * VERT_SPACE * m_Index;
                entity.Scale = new Vector2(SCALE);
                entity.Attach(new TextObject());
                entity.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
                entity.TextObject.TextColor = (Color)Colors.MenuChoiceNormal;
                entity.TextObject.ZOrder = 0.3f;
                entity.TextObject.FontName = "SpriteFonts/Pescadero";
                // Text starts invisible; the FadeText queued by Wake brings it up to 1.
                entity.TextObject.Alpha = 0;
                entity.TextObject.Text = this.Label;

                this.EntityId = entity.Id;
            }
        }

        List<MenuChoice> m_Choices;

        /// <summary>
        /// Index into m_Choices, kept in 0..Count-1 by the wrap in the Move methods; Wake does not
        /// reset it, so the menu comes back on the last selection.
        /// </summary>
        private int m_SelectedIndex;

        /// <summary>
        /// How long the thumbstick has stayed outside the dead zone; 0 marks the first frame of a
        /// push.
        /// </summary>
        private TimeSpan m_CursorHeldTime = new TimeSpan(0);
        /// <summary>
        /// Time since the last auto-repeat move; it is 0 only before the first repeat of a hold.
        /// </summary>
        private TimeSpan m_CursorTimeSinceLastRepeat = new TimeSpan(0);
        /// <summary>
        /// Seconds of hold before auto-repeat starts, followed by the seconds between repeats.
        /// </summary>
        private const double CURSOR_REPEAT_DELAY = 0.5;
        private const double CURSOR_REPEAT_PERIOD = 0.125;

        // The "dead zone" distance (as a percent of the maximum
        // distance the thumb can move) that the thumbstick
        // must move to take effect.
        private const float CURSOR_DEADZONE_RADIUS = 0.1f;

        private const float CURSOR_TAP_THRESHOLD = 0.1f;

        // The resting position of our bracket - which lines up
        // with choice #0
        public static readonly Vector2 BRACKET_OFFSET =
            new Vector2(1f / 16, 0f);
        private static readonly Vector2 BACKGROUND_SCALE =
            Gameplay.ComputeScaleFromTexelSize(500, 550);
        private static readonly Vector2 BACKGROUND_REST_POSITION = Vector2.Zero;
        private static readonly Vector2 BACKGROUND_HIDE_POSITION = Vector2.Zero;

        private const double BACKGROUND_MOVE_DURATION = 0.25;

        private const double CHOICE_FADE_DURATION = 0.25;
        private const double CHOICE_FADE_DELAY = 1f / 16f;

        /// <summary>
        /// Kept as ids because Sleep kills these entities, and Wake checks with Entity.Find whether
        /// to recreate them.
        /// </summary>
        private uint m_Background;
        private uint m_Bracket;

        /// <summary>
        /// Holds the current fade-in or fade-out; Wake and Sleep each abort it and start a new one,
        /// so an unfinished transition is abandoned.
        /// </summary>
        private ActionQueue m_TransitionActions;

        protected override void Init()
        {
            this.m_CursorHeldTime = new TimeSpan(0);
            this.m_TransitionActions = new ActionQueue();

            m_Choices = new List<MenuChoice>();
            // Order and index must agree: the index places the row, and m_SelectedIndex picks the
            // callback by list position.
            m_Choices.Add(new MenuChoice("Single Player", 0, DoSinglePlayer));
            m_Choices.Add(new MenuChoice("Multi Player", 1, DoMultiPlayer));
            m_Choices.Add(new MenuChoice("Spellbook", 2, DoSpellbook));
            m_Choices.Add(new MenuChoice("High Scores", 3, DoHighScores));
            m_Choices.Add(new MenuChoice("Options", 4, DoOptions));
            m_Choices.Add(new MenuChoice("Credits", 5, DoCredits));
            m_Choices.Add(new MenuChoice("Exit", 6, DoExit));

            Wake();
        }

        private void StartSinglePlayer()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new InGame(Gameplay.Mode.SinglePlayer));
        }
        private void DoSinglePlayer()
        {
            // With no gamer on the primary index, the sign-in guide opens with one pane. A
            // function queued on the UI actions checks again and starts the game only if sign-in
            // succeeded; otherwise the menu stays.
            if (Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex) == null)
            {
                Guide.ShowSignIn(1, false);
                Gameplay.UiActions.QFunc(
                    () => {
                        if (Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex) != null)
                        {
                            StartSinglePlayer();
                        }
                    }, null);
            }
            else
            {
                StartSinglePlayer();
            }
        }
        private void DoMultiPlayer()
        {
            // Always show the signin screen
            Guide.ShowSignIn(4, false);
            // Four sign-in panes are offered, but only the primary index is checked before the
            // game starts.
            Gameplay.UiActions.QFunc(() =>
            {
                if (Gameplay.GamerForPlayerIndex(Gameplay.PrimaryPlayerIndex) != null)
                {
                    AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
                    GameState.Push(new InGame(Gameplay.Mode.Multiplayer));
                }
            }, null);
        }
        private void DoSpellbook() {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new Spellbook(Gameplay.PrimaryPlayerIndex));
        }
        private void DoHighScores()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new HighScores(Gameplay.PrimaryPlayerIndex));
        }
        private void DoOptions()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push(new Options(Gameplay.PrimaryPlayerIndex));
        }
        private void DoCredits()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
            GameState.Push<CreditsState>();
        }
        private void DoExit()
        {
            AnnectoGame.TheGame.Exit();
        }

        protected override void Wake()
        {
            Gameplay.CurrentMode = Gameplay.Mode.NotPlaying;


            // Entity.Find gives null after Sleep's kill, so the background is rebuilt at alpha 0,
            // ready for the fade-in below.
            if (Entity.Find(this.m_Background) == null)
            {
                Entity e = Entity.Create();
                e.Attach(new Drawable());
                e.Drawable.DiffuseMapName = "Textures/UI/MainMenu";
                e.Drawable.IsGlowMapped = true;
                e.Drawable.GlowMapName = "Textures/UI/MainMenu";
                e.Drawable.GlowCoefficient = 0f;
                e.Drawable.IsNormalMapped = false;
                e.Drawable.Alpha = 0f;
                e.Scale = BACKGROUND_SCALE;
                e.Position = BACKGROUND_HIDE_POSITION;
                e.Drawable.ZOrder = 0.2f;

                this.m_Background = e.Id;
            }

            if (Entity.Find(this.m_Bracket) == null)
            {
                // Bracket is over first selection
                Entity e = Entity.Create();
                e.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
                e.Drawable.DiffuseMapName = "Textures/UI/BracketMainMenu";
                e.Drawable.IsGlowMapped = true;
                e.Drawable.GlowMapName = "Textures/UI/BracketMainMenu";
                e.Drawable.GlowCoefficient = 0f;
                e.Drawable.IsNormalMapped = false;
                e.Drawable.Alpha = 0f;
                e.Drawable.EmitGodRays = true;
                e.Drawable.CrepuscularAttenuation = 0f;
                e.Scale = Gameplay.ComputeScaleFromTexelSize(325, 60);
                e.Position = MenuChoice.ORIGIN + BRACKET_OFFSET;
                e.Drawable.ZOrder = 0.5f;

                this.m_Bracket = e.Id;
            }

            foreach (MenuChoice choice in m_Choices)
            {
                if (!choice.IsAlive)
                {
                    choice.CreateEntity();
                }
            }

            // Any fade-out still queued from Sleep is aborted before the fade-in is built on a new
            // queue.
            AbortOtherTransitions();

            this.m_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(this.m_TransitionActions);

            // The loading idle action is queued first, ahead of every fade below.
            this.m_TransitionActions.QAction(new LocalData.IdleWhileLoading());

            {
                DaldeDex.Action actionBackgroundFade = new FadeAlpha(1f);

                this.m_TransitionActions.QAction(this.m_Background,
                    actionBackgroundFade,
                    null, BACKGROUND_MOVE_DURATION);

                DaldeDex.Action actionMoveBackground = new Translate(
                    BACKGROUND_REST_POSITION,
                    new SineDown());
                this.m_TransitionActions.QAction(
                    this.m_Background,
                    actionMoveBackground,
                    null, BACKGROUND_MOVE_DURATION);


                // Each row fades in over 0.25, starting 1/16 after the row above it: row 0 at 0.25
                // and row 6 at 0.625, ending at 0.875.
                for (int i = 0; i < m_Choices.Count; ++i)
                {
                    double offset = i * CHOICE_FADE_DELAY;
                    DaldeDex.Action actionFade = new FadeText(1f);

                    this.m_TransitionActions.QAction(m_Choices[i].EntityId,
                        actionFade,
                        BACKGROUND_MOVE_DURATION + offset, CHOICE_FADE_DURATION);
                }


                // The bracket starts at 0.25 + 7/16 + 0.25 = 0.9375, just after the last row has
                // finished fading in.
                this.m_TransitionActions.QAction(this.m_Bracket,
                    new FadeAlpha(1f),
                    BACKGROUND_MOVE_DURATION + CHOICE_FADE_DELAY * m_Choices.Count + CHOICE_FADE_DURATION,
                    CHOICE_FADE_DURATION);
            }
        }

        private void AbortOtherTransitions()
        {
            this.m_TransitionActions.Abort();
        }

        private void MoveSelectionUp()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            // With seven choices, going up from index 0 lands on index 6.
            --m_SelectedIndex;

            // Wrap at top
            if (m_SelectedIndex < 0)
            {
                m_SelectedIndex = m_Choices.Count - 1;
            }
        }

        private void MoveSelectionDown()
        {
            AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionHighlight");
            // Going down from index 6 gives 7 % 7 = 0, back to the top row.
            ++m_SelectedIndex;

            // Wrap at bottom
            m_SelectedIndex %= m_Choices.Count;
        }



        protected override void Update(GameTime gameTime)
        {
            // No input is read and the bracket does not move while loading.
            if (LocalData.IsLoading)
            {
                return;
            }

            // Input or controller to move cursor
            if (Gameplay.IsTriggered(Keys.Up) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.DPadUp))
            {
                MoveSelectionUp();
            }
            if (Gameplay.IsTriggered(Keys.Down) || Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.DPadDown))
            {
                MoveSelectionDown();
            }


            // Thumbstick cursor state
            Vector2 cursor = GamePad.GetState((PlayerIndex)Gameplay.PrimaryPlayerIndex).ThumbSticks.Left;
            float cursorLength = cursor.Length();
            // The first frame outside the dead zone moves once; after the stick is held longer
            // than 0.5 seconds it moves again every 0.125. Only the sign of Y matters, so a push
            // with Y at or below 0, sideways included, moves down.
            if (cursorLength > CURSOR_DEADZONE_RADIUS)
            {
                double time = this.m_CursorHeldTime.TotalSeconds;

                if (time == 0)
                {
                    // First frame after moving beyond the deadzone counts as
                    // a single "tap" in that direction.
                    Vector2 dir = cursor / cursorLength;
                    if (dir.Y > 0)
                    {
                        MoveSelectionUp();
                    }
                    else
                    {
                        MoveSelectionDown();
                    }
                }
                else if (time > CURSOR_REPEAT_DELAY)
                {
                    // Held thumbstick repeats in its direction
                    double tm = this.m_CursorTimeSinceLastRepeat.TotalSeconds;
                    // tm is 0 only on the first repeat, which fires at once. After that the timer
                    // is reset to 0 and then gains this frame's time, so it never returns to 0,
                    // and each later repeat waits until more than 0.125 has built up.
                    if (tm == 0 || tm > CURSOR_REPEAT_PERIOD)
                    {
                        Vector2 dir = cursor / cursorLength;
                        if (dir.Y > 0)
                        {
                            MoveSelectionUp();
                        }
                        else
                        {
                            MoveSelectionDown();
                        }

                        if (tm > 0)
                        {
                            this.m_CursorTimeSinceLastRepeat = new TimeSpan(0);
                        }
                    }
                    this.m_CursorTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                }
                
                this.m_CursorHeldTime += gameTime.ElapsedGameTime;
            }
            else
            {
                // Returning to the dead zone resets both timers, so the next push counts as a
                // fresh tap.
                this.m_CursorHeldTime = new TimeSpan(0);
                this.m_CursorTimeSinceLastRepeat = new TimeSpan(0);
            }


            // Move our seleciton bracket
            Entity eBracket = Entity.Find(this.m_Bracket);
            if (eBracket != null)
            {
                // Target is the selected row's y plus BRACKET_OFFSET. Each Update closes a quarter
                // of the gap, so moving from row 0 (y 2.2) to row 1 (y 1.57) reaches 2.0425 after
                // one call.
                Vector2 target = new Vector2(BACKGROUND_REST_POSITION.X,
                    MenuChoice.ORIGIN.Y - MenuChoice.VERT_SPACE * this.m_SelectedIndex) +
                    BRACKET_OFFSET;

                // This should probably be a proper transition action,
                // but we're in a hurry :)
                eBracket.Position = Vector2.Lerp(eBracket.Position, target, 0.25f);
            }

            // Choose item.
            if (Gameplay.IsTriggered(Keys.Enter) ||
                Gameplay.IsTriggered(Gameplay.PrimaryPlayerIndex, Buttons.A))
            {
                // Runs on the frame Enter or A triggers; the handlers push a new state or exit the
                // game.
                m_Choices[this.m_SelectedIndex].OnChoose();
            }
        }

        protected override void Sleep()
        {
            AnnectoGame.TheGame.Audio.FadeToStop();
            // A half-done fade-in is abandoned before the fade-out is queued.
            AbortOtherTransitions();

            this.m_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(this.m_TransitionActions);

            double choiceDelay = 0.05;
            // Time for the row fade-out to finish, with margin: 7 × 0.05 + 0.25 = 0.6, while the
            // top row, last to go, is killed at 0.3 + 0.25 = 0.55.
            double delayTillGone = m_Choices.Count * choiceDelay + CHOICE_FADE_DURATION;


            // Remove bracket entity after it fades
            this.m_TransitionActions.QAction(this.m_Bracket,
                new FadeAlpha(0f),
                0.0, CHOICE_FADE_DURATION);

            // The bracket is killed at 0.25, when its fade ends.
            this.m_TransitionActions.QKill(this.m_Bracket, CHOICE_FADE_DURATION);
            
            // Fade and kill each menu choice in reverse order
            for (int i = m_Choices.Count - 1; i >= 0; --i)
            {
                // Bottom row first: row 6 starts at 0 and row 0 at 6 × 0.05 = 0.3; each row is
                // killed when its 0.25 fade ends.
                double time = (m_Choices.Count - i - 1) * choiceDelay;

                DaldeDex.Action actionFade = new FadeText(0f);

                this.m_TransitionActions.QAction(m_Choices[i].EntityId,
                                                    actionFade,
                                                    time, CHOICE_FADE_DURATION);


                this.m_TransitionActions.QKill(m_Choices[i].EntityId, time + CHOICE_FADE_DURATION);

            }

            // Now send the background away
            DaldeDex.Action actionBackgroundFade = new FadeAlpha(0f);
            // The background fades and moves to the hide position starting at 0.6, after every row
            // is gone.
            uint entityBackground = this.m_Background;
            this.m_TransitionActions.QAction(entityBackground,
                actionBackgroundFade,
                delayTillGone,
                BACKGROUND_MOVE_DURATION);

            DaldeDex.Action actionMoveBackground = new Translate(
                BACKGROUND_HIDE_POSITION,
                new SmoothStep());

            this.m_TransitionActions.QAction(
                entityBackground,
                actionMoveBackground,
                delayTillGone,
                BACKGROUND_MOVE_DURATION);

            // The background kill is queued behind QSync, after its fade and move.
            this.m_TransitionActions.QSync();
            this.m_TransitionActions.QKill(entityBackground);
        }

        protected override void ShutDown()
        {
            // ShutDown reuses the fade-out, so the entities are removed the same way as on Sleep.
            Sleep();
        }

        public override string GetProfilingName() { return "MainMenu"; }
        public override bool RecordProfilingSpikes() { return false; }

    }
}
