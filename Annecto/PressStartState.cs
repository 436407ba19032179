/*
 * Shows a centred "Press Start" text that fades in through a queued action and then pulses its
 * alpha. The queued function sets m_PulseMe once the queue reaches it, which lets Update start
 * pulsing. The first accepted press records the player index, swaps this state for MainMenu and
 * loads local data.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using DaldeDex;
using DaldeDex.Graphics;
using DaldeDex.Control;

namespace Annecto
{
    class PressStartState : GameState
    {
        uint m_TextId;
        System.TimeSpan m_ElapsedTime;
        bool m_PulseMe;
        ActionQueue m_TransitionActions;

        protected override void Init()
        {            
            m_ElapsedTime = new TimeSpan(0);
            m_PulseMe = false;

            Entity text = Entity.Create();
            text.Attach(new TextObject());
            text.Scale = Vector2.One;
            text.TextObject.Justification = TextObject.JustificationType.MiddleCenter;
            text.TextObject.ZOrder = 1.0f;
            text.TextObject.TextColor = Color.White;
            text.TextObject.Alpha = 0.0f;
            text.TextObject.Text = "Press Start";

            m_TextId = text.Id;

            m_TransitionActions = new ActionQueue();
            // Queued on Gameplay.UiActions; ShutDown aborts it before killing the text.
            Gameplay.UiActions.QQ(m_TransitionActions);

            m_TransitionActions.QAction(text, new FadeText(1.0f), 0.0, 1.0);
            m_TransitionActions.QSync();
            m_TransitionActions.QFunc(() => m_PulseMe = true, 0.0);
        }

        protected override void Wake()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            for (int i = 0; i < 4; i++)
            {
                // Enter is checked inside the gamepad loop, so it always matches at i = 0 and
                // makes pad 0 the primary player.
                if (Gameplay.IsTriggered(i, Buttons.Start) || Gameplay.IsTriggered(Keys.Enter))
                {
                    Gameplay.PrimaryPlayerIndex = i;

                    GameState.Pop();
                    GameState.Push<MainMenu>();

                    LocalData.Load();
                    
                    return;
                }
            }

            if (m_PulseMe)
            {
                // Elapsed time only accumulates while pulsing, so t counts from when the flag was
                // set.
                m_ElapsedTime += gameTime.ElapsedGameTime;
                // Alpha is (cos(3t) + 1) / 2, ranging 0 to 1 with a period of about 2.09 s; at t =
                // 0 it is 1, so pulsing starts fully opaque, and at t ≈ 1.05 s it reaches 0.
                double angle = 3.0 * m_ElapsedTime.TotalSeconds;

                float alpha = ((float)Math.Cos(angle) + 1.0f) / 2.0f;

                DaldeDex.Entity.Find(m_TextId).TextObject.Alpha = alpha;                
            }
        }

        protected override void Sleep()
        {            
        }

        protected override void ShutDown()
        {
            m_TransitionActions.Abort();

            Entity.Kill(m_TextId);
        }

        public override string GetProfilingName()
        {
            return "PressStartState";
        }

        public override bool RecordProfilingSpikes()
        {
            return false;
        }
    }
}
