/*
 * Shows a short new-high-score splash ahead of the score table. Init fades in a background, queues
 * a sound and fires a particle effect tied to the same action queue. Update waits for any of
 * several inputs, then swaps this state for HighScores, passing on the player index and the new
 * record positions. ShutDown aborts the intro and queues a fade-out followed by the background's
 * removal.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using DaldeDex;
using DaldeDex.Control;
using DaldeDex.Graphics;
using Effect = DaldeDex.Graphics.Particles.Effect;
using DaldeDex.Graphics.Particles;

namespace Annecto
{
    internal class YouGotAHighScore : GameState
    {
        public YouGotAHighScore(int playerIndex, IEnumerable<int> newlyEarnedHighScoreRecordIndices)
        {
            m_PlayerIndex = playerIndex;
            m_NewlyEarnedHighScoreRecordIndices = newlyEarnedHighScoreRecordIndices;
        }

        #region GameState overrides

        protected override void Init()
        {
            m_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(m_TransitionActions);

            var background = Entity.Create();
            background.Attach(new Drawable(Graphics.DrawLayerType.HUDLayer));
            background.Drawable.DiffuseMapName = "Textures/UI/NewHighScore";
            background.Drawable.GlowMapName = background.Drawable.DiffuseMapName;
            background.Drawable.GlowCoefficient = 0.0f;
            background.Drawable.IsGlowMapped = true;
            background.Drawable.IsLit = false;
            background.Drawable.IsNormalMapped = false;
            background.Drawable.EmitGodRays = true;
            background.Drawable.CrepuscularAttenuation = 0.0f;
            background.Drawable.Alpha = 0f;
            background.Scale = Gameplay.ComputeScaleFromTexelSize(408, 240);
            background.Position = Vector2.Zero;
            background.Drawable.ZOrder = 0f;

            m_Background = background.Id;
            
            // The sound waits out the background's fade-in, then plays.
            m_TransitionActions.QAction(m_Background, new FadeAlpha(1.0f), null, 0.25);

            m_TransitionActions.QFunc(delegate
                { AnnectoGame.TheGame.Audio.PlaySound("Audio/SFX/SpellFound"); }, 0.25);

            // The effect fires at the background's position, is given a proxy over this state's
            // transition queue, and is tied to this state's LifeLink.
            Effect.Fire("NewHighScore", background.Position, Graphics.DrawLayerType.HUDLayer, 0f, 0.25,
                        new RestrictedActionQueueProxy(m_TransitionActions), this.LifeLink);
        }

        protected override void Wake()
        {
        }

        protected override void Update(GameTime gameTime)
        {
            // Unlike HighScores, input is accepted at once: Escape, or A, B, X, Y, Start or Back
            // on this player's pad.
            if (Gameplay.IsTriggered(Keys.Escape) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.A) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.B) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.Y) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.X) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.Start) ||
                Gameplay.IsTriggered(m_PlayerIndex, Buttons.Back))
            {
                // Popping and then pushing puts the score table in this screen's place, with the
                // same rows highlighted.
                Pop();
                Push(new HighScores(m_PlayerIndex, m_NewlyEarnedHighScoreRecordIndices));
            }
        }

        protected override void Sleep()
        {
        }

        protected override void ShutDown()
        {
            // Drops any intro steps still pending before the fade-out is queued.
            m_TransitionActions.Abort();
            m_TransitionActions = new ActionQueue();

            Gameplay.UiActions.QQ(m_TransitionActions);
            
            // Fades out over 0.125 after a 0.125 delay; the background is killed only after the
            // QSync that follows.
            m_TransitionActions.QAction(m_Background,
                new FadeAlpha(0.0f), 0.125, 0.125);

            m_TransitionActions.QSync();
            m_TransitionActions.QKill(m_Background);
        }

        public override string GetProfilingName()
        {
            return "YouGotAHighScore";
        }

        #endregion

        #region Private members

        private uint m_Background;
        private ActionQueue m_TransitionActions;

        private int m_PlayerIndex;
        private IEnumerable<int> m_NewlyEarnedHighScoreRecordIndices;

        #endregion
    }
}
