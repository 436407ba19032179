/*
 * Lets one player adjust where and how large the game area is rendered, with the left stick
 * nudging RenderToScale and the right stick nudging RenderToPositionOffset. Init saves the current
 * values, creates an instructions background and a yellow outline entity, and fades both in
 * through an action queue. In Update, A saves the values to LocalData and pops, B, Back or Escape
 * restores the saved values and pops, and Y resets to offset zero and scale 1 without leaving.
 * ShutDown replaces the queue with one that fades both entities out and then kills them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Control;

namespace Annecto
{    
    class ScreenRectState : GameState
    {    
        /// <summary>
        /// Every gamepad query below uses this index; the Escape key is read from the keyboard
        /// regardless of player.
        /// </summary>
        public ScreenRectState(int playerIndex)
        {
            m_PlayerIndex = playerIndex;
        }        

        protected override void Init()
        {
            // Captured before any nudging so cancelling can put both values back.
            m_PreviousRectScale = AnnectoGame.TheGame.Graphics.RenderToScale;
            m_PreviousRectPosition = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;

            m_LStickHeldTime = new TimeSpan(0);
            m_LStickTimeSinceLastRepeat = new TimeSpan(0);
            m_RStickHeldTime = new TimeSpan(0);
            m_RStickTimeSinceLastRepeat = new TimeSpan(0);

            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            Entity background = Entity.Create();
            background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            background.Drawable.DiffuseMapName = "Textures/UI/ScreenRectInstructions";
            background.Drawable.GlowMapName = "Textures/UI/ScreenRectInstructions";
            background.Drawable.GlowCoefficient = 0.0f;
            background.Drawable.IsGlowMapped = true;
            background.Drawable.IsLit = false;
            background.Drawable.IsNormalMapped = false;
            background.Drawable.EmitGodRays = true;
            background.Drawable.CrepuscularAttenuation = 0.0f;
            // Both entities start invisible and are brought to alpha 1 by the FadeAlpha actions
            // queued at the end of Init.
            background.Drawable.Alpha = 0.0f;
            background.Scale = Gameplay.ComputeScaleFromTexelSize(800, 600);
            background.Position = Vector2.Zero;
            background.Drawable.ZOrder = 0.0f;
                    
            m_Background = background.Id;

            Entity fade = Entity.Create();
            fade.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            fade.Drawable.IsDiffuseMapped = true;
            fade.Drawable.DiffuseMapName = "Textures/Misc/ScreenOutline";
            fade.Drawable.ModulationColor = Color.Yellow;
            fade.Drawable.GlowMapName = "Textures/Misc/ScreenOutline";
            fade.Drawable.IsGlowMapped = true;
            fade.Drawable.GlowCoefficient = 0.0f;
            fade.Drawable.IsNormalMapped = false;
            fade.Drawable.IsLit = false;
            fade.Drawable.EmitGodRays = false;
            fade.Drawable.Alpha = 0.0f;
            fade.Drawable.ZOrder = 1.0f;
            fade.Scale = Gameplay.ComputeScaleFromTexelSize(1280, 720);
            fade.Position = Vector2.Zero;           
           
            m_TargetRect = fade.Id;

            m_TransitionActions.QAction(m_Background, new FadeAlpha(1.0f), null, 0.25);
            m_TransitionActions.QAction(m_TargetRect, new FadeAlpha(1.0f), 0.25, 0.25);            
        }

        protected override void Wake()
        {

        }

        private void NudgeScale(Vector2 stick)
        {
            // Each nudge changes scale by 0.125 / 8 = 0.015625, so eight nudges move it by 0.125.
            const float c_ScaleDist = 0.125f / 8.0f;

            float scaleSign = 0.0f;

            // Only Up and Down set a sign; Left, Right and anything else leave it 0 and the scale
            // is unchanged.
            switch (Gameplay.SnapToDirection(stick))
            {
                case Gameplay.CardinalDirection.Up:
                    scaleSign = 1.0f;
                    break;
                case Gameplay.CardinalDirection.Down:
                    scaleSign = -1.0f;
                    break;
                default:
                    break;
            }

            AnnectoGame.TheGame.Graphics.RenderToScale += scaleSign * c_ScaleDist;
        }

        private void NudgePosition(Vector2 stick)
        {
            // Comparing the squared length with 0.25 means a stick pushed past half way moves 2
            // units per nudge: (0.6, 0) gives 0.36 and a step of 2, while (0.3, 0) gives 0.09 and
            // a step of 1.
            float posDist = stick.LengthSquared() > 0.25f ? 2 : 1;                            
            Vector2 posDir;

            switch (Gameplay.SnapToDirection(stick))
            {
                case Gameplay.CardinalDirection.Up:
                    // Up subtracts from Y, the same direction the Up arrow uses in GaldalinState.
                    posDir = -Vector2.UnitY;
                    break;
                case Gameplay.CardinalDirection.Down:
                    posDir = Vector2.UnitY;
                    break;
                case Gameplay.CardinalDirection.Left:
                    posDir = -Vector2.UnitX;
                    break;
                case Gameplay.CardinalDirection.Right:
                    posDir = Vector2.UnitX;
                    break;
                default:
                    posDir = Vector2.Zero;
                    break;
            }

            AnnectoGame.TheGame.Graphics.RenderToPositionOffset += (posDist * posDir);
        }

        protected override void Update(GameTime gameTime)
        {            
            if (Gameplay.IsTriggered(Keys.Escape)
            ||  Gameplay.IsTriggered(m_PlayerIndex, Buttons.B)
            ||  Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuBack");
                // Cancelling restores the values captured in Init, discarding any nudges made
                // here.
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = m_PreviousRectPosition;
                AnnectoGame.TheGame.Graphics.RenderToScale = m_PreviousRectScale;

                GameState.Pop();
            }

            if (Gameplay.IsTriggered(m_PlayerIndex, Buttons.A))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
                
                // Confirming copies the live render values into the saved options and writes them
                // with LocalData.Save before leaving.
                LocalData.Data.Options.RenderOffset = AnnectoGame.TheGame.Graphics.RenderToPositionOffset;
                LocalData.Data.Options.RenderScale = AnnectoGame.TheGame.Graphics.RenderToScale;
                LocalData.Save();
                GameState.Pop();
            }

            if (Gameplay.IsTriggered(m_PlayerIndex, Buttons.Y))
            {
                AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/MenuOptionCanSelect");
                // Resetting only changes the live values; nothing is saved until A is pressed.
                AnnectoGame.TheGame.Graphics.RenderToPositionOffset = Vector2.Zero;
                AnnectoGame.TheGame.Graphics.RenderToScale = 1.0f;
            }

            // Render scale goes up and down

            Vector2 lStick = GamePad.GetState((PlayerIndex)m_PlayerIndex).ThumbSticks.Left;
            // Repeat scheme, shared by both sticks: one nudge on the first frame past the dead
            // zone, none until the stick has been held over 0.5 s, then one nudge at once and
            // another whenever more than 0.125 s has passed since the last. At 60 updates per
            // second that is a nudge at frame 0, the next about 30 frames later, then one every 8
            // frames.
            if (lStick.Length() > STICK_DEADZONE_RADIUS)
            {
                double heldSecs = m_LStickHeldTime.TotalSeconds;

                // Held time is only zero on the first frame past the dead zone, because the else
                // branch below resets it whenever the stick is released.
                if (heldSecs == 0.0f)
                {
                    NudgeScale(lStick);
                }
                else if (heldSecs > STICK_REPEAT_DELAY)
                {
                    double repeatSecs = m_LStickTimeSinceLastRepeat.TotalSeconds;

                    // repeatSecs is zero on the first frame after the delay, so the first repeat
                    // nudge comes at once.
                    if (repeatSecs == 0.0f || repeatSecs > STICK_REPEAT_PERIOD)
                    {
                        NudgeScale(lStick);

                        if (repeatSecs > 0.0)
                        {
                            m_LStickTimeSinceLastRepeat = new TimeSpan(0);
                        }
                    }

                    // Added after the check, so the next frame sees a nonzero time and does not
                    // nudge again through the zero case.
                    m_LStickTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                }

                m_LStickHeldTime += gameTime.ElapsedGameTime;
            }
            else
            {
                // Releasing resets both timers so the next push nudges immediately.
                m_LStickHeldTime = new TimeSpan(0);
                m_LStickTimeSinceLastRepeat = new TimeSpan(0);
            }

            Vector2 rStick = GamePad.GetState((PlayerIndex)m_PlayerIndex).ThumbSticks.Right;
            if (rStick.Length() > STICK_DEADZONE_RADIUS)
            {
                double heldSecs = m_RStickHeldTime.TotalSeconds;

                if (heldSecs == 0.0f)
                {
                    NudgePosition(rStick);
                }
                else if (heldSecs > STICK_REPEAT_DELAY)
                {
                    double repeatSecs = m_RStickTimeSinceLastRepeat.TotalSeconds;

                    if (repeatSecs == 0.0f || repeatSecs > STICK_REPEAT_PERIOD)
                    {
                        NudgePosition(rStick);

                        if (repeatSecs > 0.0)
                        {
                            m_RStickTimeSinceLastRepeat = new TimeSpan(0);
                        }
                    }

                    m_RStickTimeSinceLastRepeat += gameTime.ElapsedGameTime;
                }

                m_RStickHeldTime += gameTime.ElapsedGameTime;
            }
            else
            {
                m_RStickHeldTime = new TimeSpan(0);
                m_RStickTimeSinceLastRepeat = new TimeSpan(0);
            }         
        }

        protected override void Sleep()
        {

        }

        protected override void ShutDown()
        {  
            // The intro queue is aborted and a new one registered with Gameplay.UiActions for the
            // exit fades.
            m_TransitionActions.Abort();
            m_TransitionActions = new ActionQueue();
            Gameplay.UiActions.QQ(m_TransitionActions);

            // STICK_REPEAT_PERIOD (0.125) also serves as the fade timing here, with the outline
            // given 0.0 and the background 0.125 as the third argument.
            m_TransitionActions.QAction(m_TargetRect, new FadeAlpha(0.0f), 0.0, STICK_REPEAT_PERIOD);
            m_TransitionActions.QAction(m_Background, new FadeAlpha(0.0f), STICK_REPEAT_PERIOD, STICK_REPEAT_PERIOD);
            m_TransitionActions.QSync();

            // Kills are queued after QSync instead of done directly, so they come after the fades
            // in the queue.
            m_TransitionActions.QKill(m_TargetRect);
            m_TransitionActions.QKill(m_Background);
        }

        public override string GetProfilingName()
        {
            return "ScreenRectState";
        }

        /// <summary>
        /// Seconds a stick must stay out of the dead zone before repeat nudges start.
        /// </summary>
        const double STICK_REPEAT_DELAY = 0.5;
        const double STICK_REPEAT_PERIOD = 0.125;
        /// <summary>
        /// Stick vector length at or below which a stick counts as released.
        /// </summary>
        const float STICK_DEADZONE_RADIUS = 0.1f;
        /// <summary>
        /// Not referenced.
        /// </summary>
        const float STICK_TAP_THRESHOLD = 0.1f;

        uint m_Background;
        ActionQueue m_TransitionActions = null;
        int m_PlayerIndex = 0;
        uint m_TargetRect;
        /// <summary>
        /// Render values as they were when Init ran, restored on cancel.
        /// </summary>
        float m_PreviousRectScale;
        Vector2 m_PreviousRectPosition;
        /// <summary>
        /// Per-stick hold and repeat timers, reset to zero whenever the stick returns to the dead
        /// zone.
        /// </summary>
        TimeSpan m_LStickHeldTime;
        TimeSpan m_LStickTimeSinceLastRepeat;
        TimeSpan m_RStickHeldTime;
        TimeSpan m_RStickTimeSinceLastRepeat;
    }
}
