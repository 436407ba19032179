/*
 * Builds and runs the in-game HUD: a level label, cycle progress, a countdown timer, and a
 * controls picture in single-player. Init creates the entities, fades them in and subscribes to
 * LevelManager.OnLevelChange. ShutDown kills them and unsubscribes, so Init and ShutDown belong in
 * pairs. Update shows the remaining time and counts it down unless paused, and pauses nest through
 * a counter.
 */
#region Using Statements
using System;
using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Microsoft.Xna.Framework;
using System.Globalization;
#endregion

namespace Annecto
{
    internal class LevelUi
    {
        private UInt32 m_LabelId;
        private UInt32 m_ProgressId;
        private UInt32 m_TimerDisplayId;
        private UInt32 m_ControlsId;

        private int m_TimerDisplaySeconds;
        private int m_TimerDisplayMinutes;

        /// <summary>
        /// A nesting count, so independent callers can pause without undoing each other.
        /// </summary>
        private int m_PauseCount;
        /// <summary>
        /// ±49.5/13, about 3.81 units, mirrors the label and progress text into opposite top
        /// corners.
        /// </summary>
        private static readonly Vector2 LABEL_POSITION = new Vector2(-49.5f / 13.0f, 49.5f / 13.0f);
        public static readonly Vector2 TIMER_POSITION = new Vector2(0.0f, -4.65f);
        public static readonly Vector2 PROGRESS_POSITION = new Vector2(49.5f / 13.0f, 49.5f / 13.0f);
        public static readonly Vector2 CONTROLS_POSITION = new Vector2(5.0f, -1.5f) + Gameplay.ComputeOurOffsetFromPixelOffset(-5.0f, 0.0f);
        public static readonly Vector2 CONTROLS_SCALE = Gameplay.ComputeScaleFromTexelSize(152, 250);

        public double SecondsRemaining { get; private set; }
        /// <summary>
        /// The clock value captured just before the last level change reset it.
        /// </summary>
        public double PreviousLevelSecondsRemaining { get; private set; }

        /// <summary>
        /// Each call must be matched by one ReleasePause; the timer resumes only when the count is
        /// back to zero.
        /// </summary>
        public void AcquirePause()
        {
            m_PauseCount++;
        }

        public void ReleasePause()
        {
            m_PauseCount--;
        }

        public bool Paused
        {
            get { return m_PauseCount > 0; }
        }

        public LevelUi()
        {
            m_TimerDisplayId = 0;
            m_ControlsId = 0;

            m_PauseCount = 0;

            SecondsRemaining = 0.0;
            PreviousLevelSecondsRemaining = 0.0;
        }

        /// <summary>
        /// Requires Init to have run, because the found entities are used without a null check.
        /// </summary>
        public void Refresh()
        {
            Entity label = Entity.Find(m_LabelId);
            label.TextObject.Text = string.Format(CultureInfo.InvariantCulture, "Level {0}", LevelManager.LevelNumber);

            Entity progress = Entity.Find(m_ProgressId);
            progress.TextObject.Text = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", LevelManager.CurrentCyclesCompleted, LevelManager.CurrentCyclesNeeded);
        }

        /// <summary>
        /// Saves the time left before loading the new limit. For example, 42.7 s left becomes
        /// PreviousLevelSecondsRemaining, and SecondsRemaining takes the new level's limit.
        /// </summary>
        public void OnLevelChange(int levelIndex)
        {
            Refresh();
            PreviousLevelSecondsRemaining = SecondsRemaining;
            SecondsRemaining = LevelManager.CurrentTimeLimit.TotalSeconds;
        }

        /// <summary>
        /// Every element starts at alpha 0 and fades to full over 1 s on UiActions; the timer text
        /// stays empty until the first Update.
        /// </summary>
        public void Init()
        {
            Entity timer = Entity.Create();
            timer.Position = TIMER_POSITION;
            timer.Rotation = 0.0f;
            timer.Scale = Gameplay.ComputeScaleFromTexelSize(200, 50) * 1.5f;
            timer.Attach(new TextObject(Graphics.DrawLayerType.GameBoardLayer));
            timer.TextObject.Text = "";
            timer.TextObject.FontName = "SpriteFonts/RuneFont";
            timer.TextObject.Justification = TextObject.JustificationType.BottomCenter;
            timer.TextObject.Alpha = 0.0f;
            m_TimerDisplayId = timer.Id;

            Entity label = Entity.Create();
            label.Attach(new TextObject(Graphics.DrawLayerType.GameBoardLayer));
            label.TextObject.Justification = TextObject.JustificationType.BottomLeft;
            label.TextObject.FontName = "SpriteFonts/RuneFont";
            label.TextObject.TextColor = Color.White;
            label.TextObject.ZOrder = 0.2f;
            label.TextObject.Text = "Level 1";
            label.TextObject.Alpha = 0.0f;
            label.Scale = Vector2.One * 0.7f;
            label.Position = LABEL_POSITION;
            m_LabelId = label.Id;

            Entity progress = Entity.Create();
            progress.Attach(new TextObject(Graphics.DrawLayerType.GameBoardLayer));
            progress.TextObject.Justification = TextObject.JustificationType.BottomRight;
            progress.TextObject.FontName = "SpriteFonts/RuneFont";
            progress.TextObject.TextColor = Color.White;
            progress.TextObject.ZOrder = 0.2f;
            progress.TextObject.Text = "?/?";
            progress.TextObject.Alpha = 0.0f;
            progress.Scale = Vector2.One * 0.7f;
            progress.Position = PROGRESS_POSITION;
            m_ProgressId = progress.Id;

            Gameplay.UiActions.QAction(timer, new FadeText(1.0f), 0.0, 1.0);
            Gameplay.UiActions.QAction(label, new FadeText(1.0f), 0.0, 1.0);
            Gameplay.UiActions.QAction(progress, new FadeText(1.0f), 0.0, 1.0);

            if (Gameplay.CurrentMode == Gameplay.Mode.SinglePlayer)
            {
                // Create controls graphic.
                Entity controls = Entity.Create();
                controls.Attach(new Drawable(Graphics.DrawLayerType.GameBoardLayer));
                controls.Drawable.IsDiffuseMapped = true;
                controls.Drawable.IsGlowMapped = false;
                controls.Drawable.IsLit = false;
                controls.Drawable.EmitGodRays = false;
                controls.Drawable.DiffuseMapName = "Textures/UI/InGameControls";
                controls.Drawable.Alpha = 0.0f;
                controls.Drawable.ZOrder = 0.06f;
                m_ControlsId = controls.Id;
                controls.Position = CONTROLS_POSITION;
                controls.Scale = CONTROLS_SCALE;

                Gameplay.UiActions.QAction(m_ControlsId, new FadeAlpha(1.0f), 0.0, 1.0);
            }
            else
            {
                // Left at 0 in other modes, and ShutDown still passes it to Entity.Kill.
                m_ControlsId = 0;
            }

            LevelManager.OnLevelChange += OnLevelChange;
        }

        public void Update(GameTime gameTime)
        {
            using (new Profiler.TimedBlock("LevelUi.Update"))
            {
                // Example: 125.9 s gives 2 minutes and (int)5.9 = 5 seconds, and {1,2:00} pads the
                // seconds to show "2:05".
                m_TimerDisplayMinutes = (int)(SecondsRemaining / 60.0);
                m_TimerDisplaySeconds = (int)(SecondsRemaining - m_TimerDisplayMinutes * 60.0);
                // The text is written before the decrement, so each frame shows the value left by
                // the previous frame.
                Entity.Find(m_TimerDisplayId).TextObject.Text = string.Format("{0}:{1,2:00}", m_TimerDisplayMinutes, m_TimerDisplaySeconds);

                if (!Paused)
                {
                    // Stops at zero; nothing here reacts when the clock runs out.
                    SecondsRemaining -= gameTime.ElapsedGameTime.TotalSeconds;
                    if (SecondsRemaining < 0.0)
                        SecondsRemaining = 0.0;
                }
            }
        }

        public void ShutDown()
        {
            Entity.Kill(m_TimerDisplayId);
            Entity.Kill(m_LabelId);
            Entity.Kill(m_ProgressId);
            Entity.Kill(m_ControlsId);

            LevelManager.OnLevelChange -= OnLevelChange;
        }
    }
}
